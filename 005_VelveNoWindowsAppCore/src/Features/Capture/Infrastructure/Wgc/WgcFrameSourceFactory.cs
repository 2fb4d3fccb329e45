/*
 * Builds a WGC-backed frame source for one window. The constructor captures the shared
 * collaborators once: the manager factory, device provider, logger factory, watchdog options and
 * clock. Each Create call then validates its window, process, name and clock arguments. It
 * assembles a fresh capture manager, HDR-to-SDR converter, owned frame ring and frame bus, and
 * passes them all to WgcFrameSource.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Gpu;

namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;

public sealed class WgcFrameSourceFactory : ICaptureFrameSourceFactory
{
    private readonly IWgcCaptureManagerFactory _wgcFactory;
    private readonly ID3D11DeviceProvider _deviceProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly CaptureStallWatchdogOptions _stallWatchdog;
    private readonly IClock _clock;

    public WgcFrameSourceFactory(
        IWgcCaptureManagerFactory wgcFactory,
        ID3D11DeviceProvider deviceProvider,
        ILoggerFactory loggerFactory,
        IOptions<CaptureStallWatchdogOptions>? stallWatchdog = null,
        IClock? clock = null)
    {
        _wgcFactory = wgcFactory ?? throw new ArgumentNullException(nameof(wgcFactory));
        _deviceProvider = deviceProvider ?? throw new ArgumentNullException(nameof(deviceProvider));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        // Watchdog options and clock are optional. When they are omitted, a default
        // CaptureStallWatchdogOptions and a SystemClock are used, so Create never passes null for
        // either.
        _stallWatchdog = stallWatchdog?.Value ?? new CaptureStallWatchdogOptions();
        _clock = clock ?? new SystemClock();
    }

    public ICaptureFrameSource Create(nint hwnd, int processId, string gameName, ISessionClock sessionClock)
    {
        if (hwnd == IntPtr.Zero)
        {
            throw new ArgumentException("HWND is required for WGC.", nameof(hwnd));
        }

        if (processId <= 0)
        {
            throw new ArgumentException("Process ID must be positive", nameof(processId));
        }

        if (string.IsNullOrWhiteSpace(gameName))
        {
            throw new ArgumentException("Game name cannot be empty", nameof(gameName));
        }

        if (sessionClock is null)
        {
            throw new ArgumentNullException(nameof(sessionClock));
        }

        // Every call builds its own manager, converter, ring and bus, so two sources created here
        // share only the factory's constructor-held collaborators.
        var wgcManager = _wgcFactory.Create(hwnd, processId);
        var logger = _loggerFactory.CreateLogger<WgcFrameSource>();
        var converter = new HdrToSdrFrameConverter(_deviceProvider, _loggerFactory.CreateLogger<HdrToSdrFrameConverter>(), hwnd);
        // Construction order matters: the converter is handed to the ring, and the ring's Release
        // method is then handed to the bus as its callback.
        var ring = new OwnedFrameRing(_deviceProvider, _loggerFactory.CreateLogger<OwnedFrameRing>(), OwnedFrameRing.DefaultSlotCount, converter);
        var bus = new FrameBus(_loggerFactory.CreateLogger<FrameBus>(), ring.Release);

        return new WgcFrameSource(wgcManager, sessionClock, logger, _loggerFactory, bus, ring, hwnd, processId, gameName, _stallWatchdog, _clock);
    }
}
