using OpenCvSharp;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Onnx;

/// <summary>
/// Output of the full ONNX OCR pipeline: the recognized regions.
/// Coordinates are in detector (DBNet)-image space; rescaling onto the original image
/// is the caller's job.
/// </summary>
public sealed class OnnxOcrResult
{
    /// <summary>Recognized regions, in the order the engine produced them.</summary>
    public OnnxOcrResultRegion[] Regions { get; }

    /// <summary>
    /// A null array becomes empty, so Regions is never null.
    /// </summary>
    public OnnxOcrResult(OnnxOcrResultRegion[] regions) => Regions = regions ?? [];

    /// <summary>
    /// All recognized text, one line per region, ordered top-to-bottom then left-to-right and joined by "\n".
    /// </summary>
    public string Text => string.Join("\n", Regions.OrderBy(r => r.Rect.Center.Y).ThenBy(r => r.Rect.Center.X).Select(r => r.Text));
}

/// <summary>
/// A single detected-and-recognized text region from <see cref="OnnxOcrEngine.Run"/>.
/// </summary>
public sealed record OnnxOcrResultRegion
{
    /// <summary>Region location, in detector-image pixel coordinates.</summary>
    public RotatedRect Rect { get; init; }

    /// <summary>Recognized text.</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>Mean character probability, 0..1 .</summary>
    public float Score { get; init; }

    /// <summary>
    /// Leaves Text empty and Score zero.
    /// </summary>
    public OnnxOcrResultRegion()
    {
    }

    public OnnxOcrResultRegion(RotatedRect rect, string text, float score)
    {
        Rect = rect;
        Text = text;
        Score = score;
    }
}
