using System.Text.RegularExpressions;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// One OCR region of interest. Coordinates are fractions of the <b>wide projection</b>
/// canvas; <see cref="ToFramePixels"/> re-projects the region per frame via
/// <see cref="WideFrameRegions.ForFrame"/> before converting it to pixels.
/// </summary>
public sealed record OcrRegion(
    string Id,
    float X,            // ROI left, as a fraction 0..1 horizontal of the wide canvas
    float Y,            // ROI top, as a fraction 0..1 vertical of the wide canvas
    float Width,        // ROI width, as a fraction of the wide canvas
    float Height,       // ROI height, as a fraction of the wide canvas
    int Priority = 0,
    float? MinConfidence = null,
    // Per-region OCR calibration.
    OcrHint? OcrHint = null,
    OcrPreprocProfile? Preproc = null,
    float? Scale = null,
    bool? Invert = null,
    bool? Multiline = null,
    OcrCaseNorm? CaseNorm = null,
    string? Charset = null,
    string? ValidationRegex = null,
    bool? AllowRotation = null)
{
    // Per-region read cadence & conditions. ReadEvery defaults to 1 for regions that don't opt in.
    public int ReadEvery { get; init; } = 1;

    public IReadOnlyList<string>? ReadWhenLobbyTypes { get; init; }

    public RegionReadCondition? ReadIf { get; init; }

    public bool TallestLine { get; init; }

    public bool PinnedByTrigger { get; init; }

    public bool DrivesPhaseChange { get; init; }

    /// <summary>
    /// Clamping runs on the re-projected region, not on the stored fractions.
    /// </summary>
    public (int x, int y, int w, int h) ToFramePixels(int frameWidth, int frameHeight) =>
        WideFrameRegions.ForFrame(this, frameWidth, frameHeight).ToPixels(frameWidth, frameHeight);

    /// <summary>Convert to a pixel rect on a frame of the given dimensions, clamped.</summary>
    public (int x, int y, int w, int h) ToPixels(int frameWidth, int frameHeight)
    {
        // This applies the fractions straight to the given frame with no re-projection.
        var x = (int)(X * frameWidth);
        var y = (int)(Y * frameHeight);
        var w = (int)(Width * frameWidth);
        var h = (int)(Height * frameHeight);
        // Casts truncate toward zero, so edges round down. Clamping x and y to at most size minus
        // one leaves room for a width and height of at least 1; a frame of zero width or height
        // makes Math.Clamp throw, since its max drops below its min.
        x = Math.Clamp(x, 0, frameWidth - 1);
        y = Math.Clamp(y, 0, frameHeight - 1);
        // Width is capped at the room left right of x, so the rect never leaves the frame. For
        // example, X=0.5 and Width=0.7 on a 1000 px frame give x=500 and w=700, which is cut to
        // 500. A negative X moves x to 0 without shrinking w.
        w = Math.Clamp(w, 1, frameWidth - x);
        h = Math.Clamp(h, 1, frameHeight - y);
        return (x, y, w, h);
    }
}

/// <summary>
/// A per-region gate evaluated against state known <b>before</b> OCR runs.
/// </summary>
/// <param name="RegionId">Id of another region this region's read is conditioned on.</param>
/// <param name="CatalogRef">Shared catalog this region's read is resolved against.</param>
/// <param name="FuzzyThreshold">Per-region override of the catalog's fuzzy-match threshold.</param>
/// <param name="Pattern">Parsed pattern the read value is checked against.</param>
public sealed record RegionReadCondition(
    string? RegionId,
    string? CatalogRef,
    int? FuzzyThreshold,
    Regex? Pattern)
{
    /// <summary>
    /// The set of ids permitted under this condition.
    /// </summary>
    public IReadOnlySet<string>? AllowedIds { get; init; }

    /// <summary>
    /// The lobby phases (plain strings) under which this region may be read.
    /// </summary>
    public IReadOnlySet<string>? Phases { get; init; }
}
