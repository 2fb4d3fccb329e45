namespace VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;

/// <summary>
/// Capability interface for a bus of captured frames.
/// Replaces the concrete FrameStreamService dependency in upstream services.
/// </summary>
public interface IHasFrameBus
{
    /// <summary>
    /// Gives consumers the bus without tying them to a concrete service.
    /// </summary>
    IFrameBus FrameBus { get; }
}
