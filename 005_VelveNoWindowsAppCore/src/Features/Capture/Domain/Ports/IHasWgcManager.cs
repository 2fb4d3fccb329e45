using VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;

namespace VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;

/// <summary>
/// Capability interface for a source that exposes its WGC capture manager.
/// </summary>
public interface IHasWgcManager
{
    /// <summary>
    /// Exposes the live manager so callers can reach WGC-specific operations.
    /// </summary>
    IWgcCaptureManager WgcManager { get; }
}
