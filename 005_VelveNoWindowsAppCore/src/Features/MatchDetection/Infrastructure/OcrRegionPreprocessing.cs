using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using OpenCvSharp;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;

/// <summary>
/// Applies a per-region preprocessing profile to the cropped HUD ROI before OCR.
/// <para>
/// The input <paramref name="roi"/> is never modified; a new Mat is returned and the caller
/// is responsible for disposing it.
/// </para>
/// <para>
/// Each <see cref="OcrPreprocProfile"/> maps to a threshold/morphology/channel routine.
/// </para>
/// </summary>
public static class OcrRegionPreprocessing
{
    // Glyph-content thresholds, tuned for game HUD text (proportional heights and weights).
    private const double BrightStrokeFraction = 0.60;   // stroke core: >= 0.6 x render-frame's 99.5th-pct brightness
    private const double BrightStrokeFloor = 64.0;      // absolute floor so dark renders still threshold properly
    private const double TrimCoreFraction = 0.80;       // core-stroke mask used for text-row detection
    private const double TrimMinGlyphHeight = 0.15;     // CC qualification: core component height >= 0.15 x ROI height
    private const double TrimMaxGlyphWidth = 0.90;      // CC qualification: core component width <= 0.90 x ROI width
    private const double TrimMinAspect = 0.12;          // CC qualification: core component width >= 0.12 x component height
    private const double TrimRowFraction = 0.25;        // continuation: component height >= 0.25 x the anchor height
    private const double TrimMargin = 0.35;             // pad trimmed rect so the tail ascender/descender survives

    /// <summary>Apply the per-region profile (or a profile derived from OcrHint) to a BGR ROI.</summary>
    public static Mat Apply(Mat roi, OcrRegion region, ILogger? log = null)
    {
        if (roi.Empty())
        {
            log?.LogWarning("PreprocessRegion received empty Mat for region {RegionId}", region.Id);
            // Returns a small white placeholder instead of throwing, so OCR still gets a valid
            // three-channel image.
            return new Mat(10, 10, MatType.CV_8UC3, new Scalar(255, 255, 255));
        }

        // Explicit region settings win over defaults derived from the hint or profile. A region
        // with neither gets no profile, and then defaults for scale and invert stay null.
        var profile = region.Preproc ?? ProfileFromHint(region.OcrHint);
        var scale = region.Scale ?? DefaultScaleForProfile(profile);
        var invert = region.Invert ?? DefaultInvertForProfile(profile);

        // Convert from BGRA/other formats to BGR for consistency
        Mat converted;
        // Normalising to three-channel BGR first lets every profile assume BGR or gray input. The
        // clone keeps roi itself untouched, since the result is always a separate Mat the caller
        // owns.
        if (roi.Type() == MatType.CV_8UC4)
        {
            converted = new Mat();
            Cv2.CvtColor(roi, converted, ColorConversionCodes.BGRA2BGR);
        }
        else if (roi.Type() == MatType.CV_8UC1)
        {
            converted = new Mat();
            Cv2.CvtColor(roi, converted, ColorConversionCodes.GRAY2BGR);
        }
        else
        {
            converted = roi.Clone();
        }

        // Step 1: Apply scale (resize) if needed — before preprocessing for finer granularity
        Mat scaled;
        // Scales within 0.01 of 1 are treated as 1 to skip a needless resample. Width and height
        // are truncated, so 0.5 on a 1x1 ROI would request a 0x0 size.
        if (scale.HasValue && Math.Abs(scale.Value - 1.0f) > 0.01f)
        {
            var newW = (int)(converted.Width * scale.Value);
            var newH = (int)(converted.Height * scale.Value);
            scaled = new Mat();
            Cv2.Resize(converted, scaled, new OpenCvSharp.Size(newW, newH), 0, 0, InterpolationFlags.Cubic);
            converted.Dispose();
        }
        else
        {
            scaled = converted;
        }

        // Step 2: Apply the preprocessing profile
        Mat processed;
        if (profile.HasValue)
        {
            // An explicit invert of null means false inside the profiles. Each profile interprets
            // the flag itself, so DigitsHighContrast and LogText emit dark marks on white when the
            // flag is false.
            processed = profile.Value switch
            {
                OcrPreprocProfile.WhiteOverlay => ApplyWhiteOverlayPreproc(scaled, invert ?? false),
                OcrPreprocProfile.DigitsHighContrast => ApplyDigitsHighContrastPreproc(scaled, invert ?? false),
                OcrPreprocProfile.SmallCaps => ApplySmallCapsPreproc(scaled, invert ?? false),
                OcrPreprocProfile.LogText => ApplyLogTextPreproc(scaled, invert ?? false),
                OcrPreprocProfile.BannerWord => ApplyBannerWordPreproc(scaled, invert ?? false),
                OcrPreprocProfile.Grayscale => ApplyGrayscalePreproc(scaled, invert ?? false),
                OcrPreprocProfile.MaxChannel => ApplyMaxChannelPreproc(scaled, invert ?? false),
                OcrPreprocProfile.MaxChannelBright => ApplyMaxChannelBrightPreproc(scaled, invert ?? false),
                OcrPreprocProfile.MaxChannelBrightTrim => ApplyMaxChannelBrightTrimPreproc(scaled, invert ?? false),
                OcrPreprocProfile.MinChannel => ApplyMinChannelPreproc(scaled, invert ?? false),
                _ => scaled.Clone()
            };
            // Every profile routine returns a new Mat, so scaled is disposed here. The reference
            // check prevents disposing the Mat that is about to be returned.
            if (!ReferenceEquals(processed, scaled))
            {
                scaled.Dispose();
            }
        }
        else
        {
            processed = scaled;
        }

        // Step 3: Ensure output is BGR (colour channel 3)
        if (processed.Channels() != 3)
        {
            // Every profile ends in three channels, so this branch can only be reached by other
            // channel counts. The channel count 2 path returns without inverting.
            log?.LogDebug("Converting processed image from {Channels} channels to BGR for PaddleOCR", processed.Channels());
            var bgr = new Mat();
            if (processed.Channels() == 1)
            {
                Cv2.CvtColor(processed, bgr, ColorConversionCodes.GRAY2BGR);
            }
            else if (processed.Channels() == 4)
            {
                Cv2.CvtColor(processed, bgr, ColorConversionCodes.BGRA2BGR);
            }
            else
            {
                log?.LogWarning("Unexpected channel count after preprocessing: {Channels}", processed.Channels());
                return processed;
            }
            processed.Dispose();
            return bgr;
        }

        // Step 4: Apply invert last to the preprocessed BGR output (so it applies to the final result).
        // Skip when a profile is configured — that profile already emits its own polarity.
        if (invert == true && profile == null)
        {
            // Skipped when a profile is set because each routine above already applied the flag;
            // applying it again would flip the polarity back.
            var inverted = new Mat();
            Cv2.BitwiseNot(processed, inverted);
            processed.Dispose();
            return inverted;
        }

        return processed;
    }

    // -------------------------------------------------------------------------
    // Profile derivation
    // -------------------------------------------------------------------------

    /// <summary>
    /// Maps an OCR hint to a default preprocessing profile, for regions without an explicit profile.
    /// </summary>
    public static OcrPreprocProfile? ProfileFromHint(OcrHint? hint) => hint switch
    {
        OcrHint.Numbers => OcrPreprocProfile.DigitsHighContrast,
        OcrHint.UppercaseOnly => OcrPreprocProfile.SmallCaps,
        _ => null,
    };

    /// <summary>
    /// Null means no resize. Only the small-text profiles are enlarged by default.
    /// </summary>
    public static float? DefaultScaleForProfile(OcrPreprocProfile? profile) => profile switch
    {
        OcrPreprocProfile.SmallCaps => 1.5f,
        OcrPreprocProfile.LogText => 1.3f,
        OcrPreprocProfile.WhiteOverlay => 1.2f,
        _ => null,
    };

    /// <summary>
    /// Applies only to DigitsHighContrast, which treats true as keeping the raw adaptive-threshold
    /// polarity.
    /// </summary>
    public static bool? DefaultInvertForProfile(OcrPreprocProfile? profile) => profile switch
    {
        OcrPreprocProfile.DigitsHighContrast => true,
        _ => null,
    };

    // -------------------------------------------------------------------------
    // Per-profile preprocessing routines
    // -------------------------------------------------------------------------

    /// <summary>
    /// White overlay on colored background.
    /// Threshold: white text is grayscale > 200.
    /// Invert: black text on white.
    /// </summary>
    private static Mat ApplyWhiteOverlayPreproc(Mat src, bool invert)
    {
        var converted = new Mat();
        if (src.Type() == MatType.CV_8UC3)
        {
            Cv2.CvtColor(src, converted, ColorConversionCodes.BGR2GRAY);
        }
        else
        {
            converted = src.Clone();
        }

        // Binary threshold on grayscale as an approximation of "all three channels > 200".
        var thresholded = new Mat();
        // Binary keeps values strictly above 200. Grayscale is a weighted channel mix, so a
        // saturated colour can pass even when one channel is low, which is why this is only an
        // approximation.
        Cv2.Threshold(converted, thresholded, 200, 255, ThresholdTypes.Binary);

        // Small closing to fill gaps in the strokes (Kernel 2x2)
        var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(2, 2));
        Cv2.MorphologyEx(thresholded, thresholded, MorphTypes.Close, kernel, iterations: 1);
        converted.Dispose();
        kernel.Dispose();

        if (invert)
        {
            Cv2.BitwiseNot(thresholded, thresholded);
        }

        // Convert to BGR for PaddleOCR
        var output = new Mat();
        Cv2.CvtColor(thresholded, output, ColorConversionCodes.GRAY2BGR);
        thresholded.Dispose();
        return output;
    }

    /// <summary>
    /// High-contrast digits — Adaptive threshold on gray, optionally inverted.
    /// </summary>
    private static Mat ApplyDigitsHighContrastPreproc(Mat src, bool invert)
    {
        var converted = new Mat();
        if (src.Type() == MatType.CV_8UC3)
        {
            Cv2.CvtColor(src, converted, ColorConversionCodes.BGR2GRAY);
        }
        else
        {
            converted = src.Clone();
        }

        var thresholded = new Mat();
        Cv2.AdaptiveThreshold(converted, thresholded, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.Binary, 11, 2);
        // Binary adaptive output is white where a pixel is brighter than its Gaussian-weighted
        // 11x11 neighbourhood minus 2. Flipping it when invert is false yields bright text as
        // black on white. The hint-derived default invert of true keeps the raw polarity.
        if (!invert)
        {
            Cv2.BitwiseNot(thresholded, thresholded);
        }
        converted.Dispose();

        var output = new Mat();
        Cv2.CvtColor(thresholded, output, ColorConversionCodes.GRAY2BGR);
        thresholded.Dispose();
        return output;
    }

    /// <summary>Small caps — gentle sharpening.</summary>
    private static Mat ApplySmallCapsPreproc(Mat src, bool invert)
    {
        Mat converted;
        if (src.Type() == MatType.CV_8UC3)
        {
            converted = src.Clone();
        }
        else if (src.Type() == MatType.CV_8UC1)
        {
            converted = new Mat();
            Cv2.CvtColor(src, converted, ColorConversionCodes.GRAY2BGR);
        }
        else
        {
            converted = src.Clone();
        }

        var enhanced = new Mat();
        var kernel = new Mat(3, 3, MatType.CV_32F);
        // A 3x3 Laplacian sharpening kernel whose weights sum to 1, so flat areas keep their
        // brightness and only edges are boosted. Depth -1 keeps the 8-bit type, saturating at 0
        // and 255.
        kernel.SetArray(new float[] { 0f, -1f, 0f, -1f, 5f, -1f, 0f, -1f, 0f });
        Cv2.Filter2D(converted, enhanced, -1, kernel, borderType: BorderTypes.Reflect101);
        kernel.Dispose();

        converted.Dispose();

        if (invert)
        {
            Cv2.BitwiseNot(enhanced, enhanced);
        }

        return enhanced;
    }

    /// <summary>
    /// Log text — Canny edge detection + dilation.
    /// </summary>
    private static Mat ApplyLogTextPreproc(Mat src, bool invert)
    {
        var converted = new Mat();
        if (src.Type() == MatType.CV_8UC3)
        {
            Cv2.CvtColor(src, converted, ColorConversionCodes.BGR2GRAY);
        }
        else
        {
            converted = src.Clone();
        }

        var edges = new Mat();
        Cv2.Canny(converted, edges, 50, 150);

        var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(2, 1));
        Cv2.Dilate(edges, edges, kernel, iterations: 1);

        converted.Dispose();
        kernel.Dispose();

        // Canny marks edges white on black. Flipping it when invert is false gives dark edge
        // strokes on a white page.
        if (!invert)
        {
            Cv2.BitwiseNot(edges, edges);
        }

        var output = new Mat();
        Cv2.CvtColor(edges, output, ColorConversionCodes.GRAY2BGR);
        edges.Dispose();
        return output;
    }

    /// <summary>
    /// Banner word — Otsu threshold + closing for crest-framed labels.
    /// </summary>
    private static Mat ApplyBannerWordPreproc(Mat src, bool invert)
    {
        var converted = new Mat();
        if (src.Type() == MatType.CV_8UC3)
        {
            Cv2.CvtColor(src, converted, ColorConversionCodes.BGR2GRAY);
        }
        else
        {
            converted = src.Clone();
        }

        var thresholded = new Mat();
        // With the Otsu flag, the 128 passed in is ignored and the cut is chosen from the
        // histogram. Otsu requires 8-bit single-channel input, which the conversion above provides
        // for BGR sources.
        Cv2.Threshold(converted, thresholded, 128, 255, ThresholdTypes.Otsu);

        var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(3, 3));
        Cv2.MorphologyEx(thresholded, thresholded, MorphTypes.Close, kernel, iterations: 1);

        converted.Dispose();
        kernel.Dispose();

        if (invert)
        {
            Cv2.BitwiseNot(thresholded, thresholded);
        }

        var output = new Mat();
        Cv2.CvtColor(thresholded, output, ColorConversionCodes.GRAY2BGR);
        thresholded.Dispose();
        return output;
    }

    /// <summary>Grayscale fallback with optional invert.</summary>
    private static Mat ApplyGrayscalePreproc(Mat src, bool invert)
    {
        Mat grayscale;
        if (src.Type() == MatType.CV_8UC3)
        {
            grayscale = new Mat();
            Cv2.CvtColor(src, grayscale, ColorConversionCodes.BGR2GRAY);
        }
        else if (src.Type() == MatType.CV_8UC4)
        {
            grayscale = new Mat();
            Cv2.CvtColor(src, grayscale, ColorConversionCodes.BGRA2GRAY);
        }
        else
        {
            grayscale = src.Clone();
        }

        if (invert)
        {
            Cv2.BitwiseNot(grayscale, grayscale);
        }

        var output = new Mat();
        Cv2.CvtColor(grayscale, output, ColorConversionCodes.GRAY2BGR);
        grayscale.Dispose();
        return output;
    }

    /// <summary>
    /// Max-channel isolation — B = max(R, G, B).
    /// </summary>
    private static Mat ApplyMaxChannelPreproc(Mat src, bool invert)
    {
        var channels = Cv2.Split(src);
        var result = channels[0].Clone();
        // Stops at three channels, so a fourth (alpha) channel never enters the max. A
        // single-channel input passes through unchanged.
        for (var i = 1; i < Math.Min(channels.Length, 3); i++)
        {
            Cv2.Max(result, channels[i], result);
        }
        foreach (var ch in channels) ch.Dispose();

        if (invert)
        {
            Cv2.BitwiseNot(result, result);
        }

        var output = new Mat();
        Cv2.CvtColor(result, output, ColorConversionCodes.GRAY2BGR);
        result.Dispose();
        return output;
    }

    /// <summary>Min-channel isolation — B = min(R, G, B).</summary>
    private static Mat ApplyMinChannelPreproc(Mat src, bool invert)
    {
        var channels = Cv2.Split(src);
        var result = channels[0].Clone();
        for (var i = 1; i < Math.Min(channels.Length, 3); i++)
        {
            Cv2.Min(result, channels[i], result);
        }
        foreach (var ch in channels) ch.Dispose();

        if (invert)
        {
            Cv2.BitwiseNot(result, result);
        }

        var output = new Mat();
        Cv2.CvtColor(result, output, ColorConversionCodes.GRAY2BGR);
        result.Dispose();
        return output;
    }

    /// <summary>
    /// Max-channel + brightness floor — keep pixels whose max-channel value reaches
    /// <see cref="BrightStrokeFraction"/> of the frame's 99.5th-percentile brightness
    /// (never below <see cref="BrightStrokeFloor"/>); darker pixels become zero.
    /// </summary>
    private static Mat ApplyMaxChannelBrightPreproc(Mat src, bool invert)
    {
        // Built with invert false so the brightness statistics always see bright text as high
        // values; any requested inversion is applied at the end.
        using var maxCh = ApplyMaxChannelPreproc(src, false);
        using var gray = new Mat();
        Cv2.CvtColor(maxCh, gray, ColorConversionCodes.BGR2GRAY);
        var threshold = Math.Max(BrightStrokeFloor, BrightPercentile(gray, 0.995) * BrightStrokeFraction);
        // Same rule as the trim profile: pixels at or above the computed cut keep their value,
        // darker ones become 0.
        Cv2.Threshold(gray, gray, threshold - 1, 255, ThresholdTypes.Tozero);
        if (invert) Cv2.BitwiseNot(gray, gray);
        var output = new Mat();
        Cv2.CvtColor(gray, output, ColorConversionCodes.GRAY2BGR);
        return output;
    }

    /// <summary>
    /// Max-channel + detect the text row + brightness floor, then crop to the detected row.
    /// </summary>
    private static Mat ApplyMaxChannelBrightTrimPreproc(Mat src, bool invert)
    {
        using var maxCh = ApplyMaxChannelPreproc(src, false);
        using var gray = new Mat();
        Cv2.CvtColor(maxCh, gray, ColorConversionCodes.BGR2GRAY);

        // Detect the text row on a more restrictive mask (core strokes only)
        var bright = BrightPercentile(gray, 0.995);
        // The row is found before gray is thresholded in place below, because GlyphRow must see
        // the unmodified intensities.
        var row = GlyphRow(gray, bright);

        // Build the full binarised image
        var threshold = Math.Max(BrightStrokeFloor, bright * BrightStrokeFraction);
        // ToZero with threshold - 1 keeps pixels at or above threshold with their original value
        // and sets the rest to 0. The result is gray-level strokes, not a binary image.
        Cv2.Threshold(gray, gray, threshold - 1, 255, ThresholdTypes.Tozero);

        // Crop to detected row, or keep full ROI if no row is detected.
        using var cropped = row.HasValue
            ? new Mat(gray, row.Value).Clone()
            : gray.Clone();

        if (invert) Cv2.BitwiseNot(cropped, cropped);
        var output = new Mat();
        Cv2.CvtColor(cropped, output, ColorConversionCodes.GRAY2BGR);
        return output;
    }

    /// <summary>
    /// Compute a core-stroke mask on the render frame, connect components with tall structuring elements to
    /// link vertically stretched glyphs, and return the qualifying/continuation extent as the glyph row.
    /// </summary>
    private static Rect? GlyphRow(Mat gray, double bright)
    {
        using var mask = new Mat();
        // Subtracting 1 turns the strict "greater than" of Binary into "at least". With bright 220
        // the core cut is max(64, 176) - 1 = 175, so pixels of 176 and above form the mask.
        Cv2.Threshold(gray, mask, Math.Max(BrightStrokeFloor, bright * TrimCoreFraction) - 1, 255, ThresholdTypes.Binary);

        // Connect vertically stretched glyphs with tall kernel
        var kernelHeight = Math.Max(3, (int)Math.Round(gray.Rows / 25.0));
        var kernelWidth = Math.Max(1, (int)Math.Round(gray.Rows / 75.0));
        using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(kernelWidth, kernelHeight)))
        {
            Cv2.MorphologyEx(mask, mask, MorphTypes.Close, kernel);
        }

        using var labels = new Mat();
        using var stats = new Mat();
        using var centroids = new Mat();
        var n = Cv2.ConnectedComponentsWithStats(mask, labels, stats, centroids);

        var comps = new List<(Rect Rect, int Area)>();
        // Label 0 is the background, so counting starts at 1. The stats columns are left, top,
        // width, height and area.
        for (var i = 1; i < n; i++)
        {
            var rect = new Rect(stats.At<int>(i, 0), stats.At<int>(i, 1), stats.At<int>(i, 2), stats.At<int>(i, 3));
            // A component qualifies only if it is tall enough relative to the ROI, not nearly
            // full-width (which would be a bar or frame edge), and not a thin vertical sliver.
            if (rect.Height >= TrimMinGlyphHeight * gray.Rows &&
                rect.Width <= TrimMaxGlyphWidth * gray.Cols &&
                rect.Width >= TrimMinAspect * rect.Height)
            {
                comps.Add((rect, stats.At<int>(i, 4)));
            }
        }

        // If nothing qualifies, the caller keeps the full ROI instead of cropping.
        if (comps.Count == 0) return null;

        // Anchor: the tallest qualifying glyph; break ties on area.
        var anchor = comps.OrderByDescending(g => g.Rect.Height).ThenByDescending(g => g.Area).First().Rect;

        // Glyph row: qualifying components + continuations that meaningfully extend the anchor row.
        var top = int.MaxValue;
        var bottom = int.MinValue;
        var left = int.MaxValue;
        var right = int.MinValue;
        foreach (var (rect, _) in comps)
        {
            // A negative value means the component lies entirely above or below the anchor band.
            var verticalOverlap = Math.Min(rect.Bottom, anchor.Bottom) - Math.Max(rect.Top, anchor.Top);
            // The anchor always passes its own checks: its height is at least 0.25 x itself and
            // its overlap equals its height. So the loop always widens the bounds at least once
            // and they never stay at MaxValue or MinValue.
            if (rect.Height < TrimRowFraction * anchor.Height) continue;
            // Require an actual vertical spatial overlap: >= half the continuation's own height
            // must overlap the anchor band.
            if (verticalOverlap < 0.5 * rect.Height) continue;
            left = Math.Min(left, rect.Left);
            top = Math.Min(top, rect.Top);
            right = Math.Max(right, rect.Right);
            bottom = Math.Max(bottom, rect.Bottom);
        }

        // Pad with margin so tail ascenders/descenders survive
        var margin = (int)Math.Round(TrimMargin * anchor.Height);
        left = Math.Max(0, left - margin);
        top = Math.Max(0, top - margin);
        right = Math.Min(gray.Cols, right + margin);
        bottom = Math.Min(gray.Rows, bottom + margin);

        // Right and Bottom are exclusive edges, so width and height come out as plain differences.
        return new Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Nearest-rank percentile of a Mat's pixel intensities.
    /// </summary>
    private static double BrightPercentile(Mat gray, double fraction)
    {
        var hist = new long[256];
        for (var r = 0; r < gray.Rows; r++)
        {
            for (var c = 0; c < gray.Cols; c++)
            {
                // Reads one byte per pixel, so gray must be single-channel 8-bit; both callers
                // pass the BGR2GRAY output of the max-channel image.
                hist[gray.At<byte>(r, c)]++;
            }
        }

        // Rank is nearest-rank on the total pixel count, computed in long so large frames cannot
        // overflow int. For a 40x100 ROI at 0.995, the rank is ceil(4000 x 0.995) = 3980, so the
        // result is the value where the cumulative count first reaches the 3980th darkest pixel.
        var rank = (long)Math.Ceiling(gray.Rows * (long)gray.Cols * fraction);
        long count = 0;
        for (var v = 0; v < 256; v++)
        {
            count += hist[v];
            if (count >= rank) return v;
        }
        // Reached only when the rank exceeds the pixel count, which cannot happen for a fraction
        // of 1 or less on a non-empty Mat; for an empty Mat the rank is 0 and value 0 is returned.
        return 255.0;
    }
}
