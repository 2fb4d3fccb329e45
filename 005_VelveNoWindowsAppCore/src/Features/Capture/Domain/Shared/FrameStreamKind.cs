namespace VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;

/// <summary>
/// Kind of stream a frame-bus subscription is registered under.
/// </summary>
public enum FrameStreamKind
{
    /// <summary>
    /// Encoder and Ocr allow only one subscriber each; Preview and Thumbnail are broadcast.
    /// </summary>
    Encoder,
    Ocr,
    Preview,
    Thumbnail,
}
