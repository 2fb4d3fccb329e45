using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Application;

/// <summary>
/// OCR regions are authored for 16:9; on wider frames (dual-monitor, 32:9,
/// 21:9) they are remapped into the middle 16:9-equivalent slice of that frame
/// so OCR still reads the game canvas regardless of what surrounds it.
/// </summary>
public static class WideFrameRegions
{
    public const double AuthoredAspect = 16d / 9d;
    public const double Tolerance = 0.01;

    public static bool IsWide(double frameAspect) => frameAspect > AuthoredAspect + Tolerance;

    public static bool IsWide(int frameWidth, int frameHeight)
        => frameWidth > 0 && frameHeight > 0 && IsWide((double)frameWidth / frameHeight);

    public static OcrRegion ForFrame(OcrRegion region, int frameWidth, int frameHeight)
    {
        // Frames at or below 16:9 plus tolerance, or with zero size, keep their regions unchanged.
        if (!IsWide(frameWidth, frameHeight))
            return region;

        // Share of the frame width that a 16:9 canvas covers; for example, 5120x1440 gives
        // 1.778/3.556 = 0.5.
        var displayed = AuthoredAspect / ((double)frameWidth / frameHeight);
        // Centres the canvas: in that example offset = 0.25, so X 0.2 becomes 0.35.
        var offset = (1.0 - displayed) / 2.0;

        // Only X and Width are remapped, because height is the same in both aspects.
        return region with
        {
            X = (float)(offset + region.X * displayed),
            Width = (float)(region.Width * displayed)
        };
    }
}
