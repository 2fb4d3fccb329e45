using VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;

namespace VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;

/// <summary>
/// Capability interface for observing permanent capture failures.
/// </summary>
public interface ICaptureFailureSource
{
    /// <summary>
    /// Raised only for permanent failures; the cause says which one.
    /// </summary>
    event Action<CaptureFailure> CaptureFailed;
}
