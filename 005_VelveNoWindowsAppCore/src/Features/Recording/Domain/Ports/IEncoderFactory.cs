namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>
/// Factory to resolve the appropriate encoder implementation depending on platform constraints.
/// </summary>
public interface IEncoderFactory
{
    /// <summary>
    /// Creates an instance of the primary encoder (e.g. MediaFoundation).
    /// </summary>
    IEncoder Create();

    /// <summary>
    /// Creates a fallback encoder instance (e.g. FFmpeg) if the primary one fails.
    /// </summary>
    IEncoder CreateFallback();
}
