namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Error classification for OCR detection results.
/// </summary>
public enum OcrErrorType
{
    /// <summary>
    /// None = 0 marks a result without error; the remaining members take 1 to 5 in declaration
    /// order.
    /// </summary>
    None = 0,
    InvalidRegion,
    LowConfidence,
    PreprocessingFailed,
    PartialResult,
    Timeout,
}
