using OpenCvSharp;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Onnx;

/// <summary>
/// Full image → text OCR pipeline: detect text with DBNet, crop each detected region, and run SVTR
/// recognition, returning the recognized text plus where each line was found.
/// </summary>
public sealed class OnnxOcrEngine : IDisposable
{
    /// <summary>
    /// The underlying DBNet text detector.
    /// </summary>
    public OnnxTextDetector Detector { get; }

    /// <summary>
    /// The underlying SVTR text recognizer.
    /// </summary>
    public OnnxTextRecognizer Recognizer { get; }

    /// <summary>
    /// Allows rotated and perspective correction for detected text regions.
    /// When disabled, <see cref="GetAxisAlignedCrop"/> is used instead. Default is <see langword="true"/>.
    /// </summary>
    public bool AllowRotateDetection { get; init; } = true;

    /// <summary>
    /// Loads the detection and recognition models from one <see cref="OnnxOcrModel"/>. The vocabulary is
    /// shared and read-only, so the recognizer's session reuses it directly. Runs on the CPU execution
    /// provider; <paramref name="intraOpThreads"/> and <paramref name="enableCpuMemArena"/> tune that
    /// provider's threading and memory behavior.
    /// </summary>
    /// <param name="model">The detector/recognizer paths and character vocabulary.</param>
    /// <param name="intraOpThreads">Worker threads for one operator.</param>
    /// <param name="enableCpuMemArena">Enables the CPU memory arena.</param>
    public OnnxOcrEngine(OnnxOcrModel model, int intraOpThreads = 1, bool enableCpuMemArena = true)
    {
        ArgumentNullException.ThrowIfNull(model);

        Detector = new OnnxTextDetector(model.DetectorPath, intraOpThreads, enableCpuMemArena);
        Recognizer = new OnnxTextRecognizer(model.RecognizerPath, model.Characters, intraOpThreads, enableCpuMemArena);
    }

    /// <summary>
    /// OCRs <paramref name="src"/>: detect regions, crop each, recognize it. Regions stay in detector
    /// (DBNet probability-bitmap) pixel coordinates.
    /// </summary>
    /// <param name="src">BGR source image.</param>
    public OnnxOcrResult Run(OpenCvSharp.Mat src)
    {
        ArgumentNullException.ThrowIfNull(src);

        if (src.Empty())
        {
            throw new ArgumentException("Source image is empty.", nameof(src));
        }

        // Box coordinates are in detector space, and each region is cropped and recognized from
        // src in that order.
        RotatedRect[] boxes = Detector.Run(src);
        if (boxes.Length == 0)
        {
            // With no detection, the recognizer is never run and an empty result is returned
            // rather than null.
            return new OnnxOcrResult(Array.Empty<OnnxOcrResultRegion>());
        }

        var regions = new OnnxOcrResultRegion[boxes.Length];
        for (int i = 0; i < boxes.Length; i++)
        {
            // Detected regions are frequently rotated; feeding the recognizer sideways text produces
            // garbage, so an upright crop is used unless rotation handling is turned off.
            using Mat crop = AllowRotateDetection ? GetRotateCropImage(src, boxes[i]) : GetAxisAlignedCrop(src, boxes[i]);
            OnnxRecognizerResult read = Recognizer.Run(crop);
            regions[i] = new OnnxOcrResultRegion(boxes[i], read.Text, read.Score);
        }

        return new OnnxOcrResult(regions);
    }

    /// <summary>
    /// OCRs <paramref name="src"/> and returns the line the caller wants: the tallest level region that
    /// <paramref name="keep"/> accepts, together with the accepted regions on the same line. The engine
    /// ranks by geometry only; recognition confidence still reaches the caller
    /// (<see cref="OnnxOcrResultRegion.Score"/>), so a confidence floor can run as a separate check.
    /// </summary>
    /// <param name="src">BGR source image.</param>
    /// <param name="keep">
    /// The per-region filter. A region is eligible only if <c>keep</c> returns <see langword="true"/>, and
    /// the lead line is the tallest of those; the caller supplies it because the thresholds are the
    /// caller's, not this engine's.
    /// </param>
    /// <returns>The lead region and its line mates, or an empty result when nothing is kept.</returns>
    /// <remarks>
    /// Detection runs once, and each region is recognized at most once.
    /// </remarks>
    public OnnxOcrResult RunTallestLine(OpenCvSharp.Mat src, Func<OnnxOcrResultRegion, bool> keep)
    {
        ArgumentNullException.ThrowIfNull(src);
        ArgumentNullException.ThrowIfNull(keep);

        if (src.Empty())
        {
            throw new ArgumentException("Source image is empty.", nameof(src));
        }

        // Rank level regions only, tallest first; ties go to the wider box. Regions are read lazily
        // and the search stops at the first accepted one.
        List<OcrTextLines.Box> boxes = Detector.Run(src)
            .Select(r => new OcrTextLines.Box(r, string.Empty, default))
            .Where(b => b.IsLevel && b.Bounds.Height > 0)
            .OrderByDescending(b => b.Bounds.Height)
            .ThenByDescending(b => b.Bounds.Width)
            .ToList();

          // Memo of recognition results by box index; null means read and rejected by keep, so no
          // region is recognized or filtered twice.
          Dictionary<int, OnnxOcrResultRegion?> reads = [];

        OnnxOcrResultRegion? Read(int i)
        {
            if (reads.TryGetValue(i, out OnnxOcrResultRegion? cached))
            {
                return cached;
            }

            using Mat crop = AllowRotateDetection ? GetRotateCropImage(src, boxes[i].Rect) : GetAxisAlignedCrop(src, boxes[i].Rect);
            OnnxRecognizerResult read = Recognizer.Run(crop);

            var region =  new OnnxOcrResultRegion(boxes[i].Rect, read.Text, read.Score);
            // The filter is applied once per region; a rejected region stays null in the cache and
            // is skipped as both lead and mate.
            reads[i] = keep(region) ? region : null;
            return reads[i];
        }

        for (int i = 0; i < boxes.Count; i++)
        {
            // Boxes are sorted tallest first, so the first region keep accepts is the lead, and
            // later boxes are read only if every earlier one was rejected.
            OnnxOcrResultRegion? lead = Read(i);
            if (lead is null)
            {
                continue;
            }

            // Lead line = tallest among those that passed the per-region filter.
            var lineMates = new List<OnnxOcrResultRegion> { lead };
            for (int j = 0; j < boxes.Count; j++)
            {
                // Same line means centers closer than half the smaller height. Example: heights 20
                // and 30, centers must differ by under 10 pixels.
                if (j == i || Math.Abs(boxes[j].CenterY - boxes[i].CenterY) >= 0.5 * Math.Min(boxes[j].Bounds.Height, boxes[i].Bounds.Height))
                {
                    continue;
                }

                // Mates pass through the same filter, and only the lead's line is ever returned.
                if (Read(j) is { } mate)
                {
                    lineMates.Add(mate);
                }
            }

            return new OnnxOcrResult(lineMates.ToArray());
        }

        return new OnnxOcrResult(Array.Empty<OnnxOcrResultRegion>());
    }

    /// <summary>
    /// Crops a (possibly rotated) <see cref="RotatedRect"/> out of <paramref name="src"/> with a
    /// perspective warp and orients it so the text is horizontal: a box that is not wider than tall is
    /// transposed, and a wide box whose angle exceeds 45° is flipped vertically.
    /// </summary>
    /// <param name="src">BGR source image.</param>
    /// <param name="rect">Detected text region, in detector pixel coordinates.</param>
    /// <returns>The upright crop, owned by the caller.</returns>
    internal static Mat GetRotateCropImage(Mat src, RotatedRect rect)
    {
        // For a box that is not wider than tall, the warp output is also taller than wide and is
        // transposed afterwards.
        bool wide = rect.Size.Width > rect.Size.Height;
        float angle = rect.Angle;
        Size2f size = rect.Size;
        Point2f[] points = rect.Points();

        // Order the corners by the box's orientation before mapping them onto the output rectangle.
        Point2f[] source = wide && angle >= 0 && angle < 45
            ? [points[1], points[2], points[3], points[0]]
            : [points[0], points[3], points[2], points[1]];

        Point2f p0 = new(0, 0);
        Point2f p1 = new(size.Width, 0);
        Point2f p2 = new(size.Width, size.Height);
        Point2f p3 = new(0, size.Height);

        using Mat matrix = Cv2.GetPerspectiveTransform(source, new[] { p0, p1, p2, p3 });
        // Nearest interpolation and replicated borders; the float size is truncated, so a box
        // under one pixel on a side gives an empty size.
        Mat warped = src.WarpPerspective(matrix, new Size((int)size.Width, (int)size.Height), InterpolationFlags.Nearest, BorderTypes.Replicate);

        if (!wide)
        {
            // In-place transpose turns the tall crop into a wide one for the recognizer.
            Cv2.Transpose(warped, warped);
        }
        else if (angle > 45)
        {
            // A wide box past 45 degrees is flipped about the X axis so the text is not upside
            // down.
            Cv2.Flip(warped, warped, FlipMode.X);
        }

        // The caller owns the returned Mat and must dispose it.
        return warped;
    }

    /// <summary>
    /// Axis-aligned crop: the bounding rect of <paramref name="rect"/>, clipped to the source bounds. A
    /// rotated region is cropped as it stands, so the recognizer may receive tilted text; this path is a
    /// deliberate tradeoff the caller opts into. An empty intersection yields a 1×1 black image.
    /// </summary>
    private static Mat GetAxisAlignedCrop(Mat src, RotatedRect rect)
    {
        Rect bounds = rect.BoundingRect();
        // Clipping to the image keeps the sub-Mat inside src; a box partly outside the frame is
        // cropped to its visible part.
        bounds = bounds.Intersect(new Rect(0, 0, src.Width, src.Height));
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return new Mat(1, 1, src.Type(), Scalar.Black);
        }

        // Clone copies the pixels, so the crop does not share src's buffer.
        return new Mat(src, bounds).Clone();
    }

    public void Dispose()
    {
        Detector.Dispose();
        Recognizer.Dispose();
    }
}
