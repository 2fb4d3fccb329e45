namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Frame surface format variant used by the OCR pipeline.
/// </summary>
public enum PixelFormat
{
    /// <summary>
    /// Unknown = 0 is the default; later members count up in declaration order, so insert only at
    /// the end.
    /// </summary>
    Unknown = 0,
    BGRA8,
    BGR8,
    Gray8,
    RGBA8,
    NV12,
    P010,
}
