using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Gpu;

namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;

/// <summary>
/// Factory for creating WGC capture managers with proper dependency injection
/// </summary>
public sealed class WgcCaptureManagerFactory : IWgcCaptureManagerFactory
{
    private readonly ID3D11DeviceProvider _deviceProvider;
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="WgcCaptureManagerFactory"/> class.
    /// </summary>
    /// <param name="deviceProvider">The D3D11 device provider.</param>
    /// <param name="loggerFactory">The logger factory.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="deviceProvider"/> or <paramref name="loggerFactory"/> is null.</exception>
    public WgcCaptureManagerFactory(ID3D11DeviceProvider deviceProvider, ILoggerFactory loggerFactory)
    {
        // Both dependencies are checked once here, so Create never needs to re-check them.
        _deviceProvider = deviceProvider ?? throw new ArgumentNullException(nameof(deviceProvider));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    /// <summary>
    /// Creates a new WGC capture manager for the specified window.
    /// </summary>
    /// <param name="hwnd">The window handle to capture.</param>
    /// <param name="processId">The process ID of the window.</param>
    /// <returns>A new WGC capture manager instance.</returns>
    public IWgcCaptureManager Create(IntPtr hwnd, int processId)
    {
        // A zero handle is rejected here so a bad window fails at creation time, before any
        // capture setup is attempted.
        if (hwnd == IntPtr.Zero)
        {
            throw new ArgumentException("Window handle cannot be null", nameof(hwnd));
        }

        // Zero and negative process IDs are both refused; only positive values reach the manager.
        if (processId <= 0)
        {
            throw new ArgumentException("Process ID must be positive", nameof(processId));
        }

        // Each call builds a separate manager bound to one window and process, but all of them
        // share the one device provider held by this factory, so GPU resources come from a common
        // device rather than one per manager.
        return new WgcCaptureManager(_deviceProvider, _loggerFactory, hwnd, processId);
    }
}
