/*
 * Finds text regions in an image with an ONNX segmentation model and returns them as rotated
 * rectangles in the source image's pixel coordinates. Run converts the image to three-channel BGR
 * through ToBgr and shrinks it so its longer side is at most MaxSize. It then pads the right and
 * bottom to multiples of 32, writes a normalized channel-planar float tensor into a pooled buffer
 * and runs the session. The output probability map is thresholded into contours, and a contour is
 * kept only if it passes the size and mean-score filters. Each kept contour is grown by the unclip
 * distance and scaled back by the resize factor.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Onnx;

public sealed class OnnxTextDetector : IDisposable
{
    private readonly InferenceSession _session;
    private readonly string _inputName;
    public int MaxSize { get; init; } = 960;
    /// <summary>
    /// Minimum mean probability inside a contour for its box to be returned.
    /// </summary>
    public float BoxScoreThreshold { get; init; } = 0.7f;
    /// <summary>
    /// Probability cutoff used to binarize the heatmap before contours are found.
    /// </summary>
    public float BoxThreshold { get; init; } = 0.3f;
    /// <summary>
    /// Rectangles with either side at or below this many heatmap pixels are dropped.
    /// </summary>
    public int MinSize { get; init; } = 3;
    public float UnclipRatio { get; init; } = 1.5f;

    public OnnxTextDetector(string modelPath, int intraOpThreads = 1, bool enableCpuMemArena = true)
    {
        _session = new InferenceSession(modelPath, OnnxSessionOptions.Create(intraOpThreads, enableCpuMemArena));
        // Feeds the model through its first declared input name.
        _inputName = _session.InputMetadata.Keys.First();
    }

    public unsafe RotatedRect[] Run(Mat src)
    {
        ArgumentNullException.ThrowIfNull(src);

        if (src.Empty())
            throw new ArgumentException("Source image is empty.", nameof(src));

        // ToBgr always returns a new Mat, so disposing it leaves the caller's image untouched.
        using var imageMat = ToBgr(src);
        var originalSize = imageMat.Size();
        var originalMaxSize = Math.Max(originalSize.Width, originalSize.Height);
        var scale = 1.0;

        Mat resizedMat = imageMat;
        Mat? resizedOwner = null;

        // Example: a 1920x1080 image with MaxSize 960 gets scale 0.5 and becomes 960x540. An image
        // already within MaxSize keeps scale 1 and is not copied here.
        if (originalMaxSize > MaxSize)
        {
            scale = 1.0 * MaxSize / originalMaxSize;
            resizedOwner = imageMat.Resize(new Size(0, 0), scale, scale, InterpolationFlags.Linear);
            resizedMat = resizedOwner;
        }

        // Rounds each side up to a multiple of 32, so 540 becomes 544 and 960 stays 960.
        var modelWidth = (int)(32.0 * Math.Ceiling(1.0 * resizedMat.Width / 32.0));
        var modelHeight = (int)(32.0 * Math.Ceiling(1.0 * resizedMat.Height / 32.0));

        using var modelMat = new Mat();
        // Padding goes only on the right and bottom, so the origin stays top-left and dividing box
        // coordinates by scale maps them back to the original image.
        Cv2.CopyMakeBorder(resizedMat, modelMat, 0, modelHeight - resizedMat.Height, 0, modelWidth - resizedMat.Width, BorderTypes.Constant, Scalar.Black);
        // The resized copy can be freed here because CopyMakeBorder wrote into the separate
        // modelMat. With no resize, resizedOwner is null and imageMat is released by its using.
        resizedOwner?.Dispose();

        ReadOnlySpan<float> mean = [0.485f, 0.456f, 0.406f];
        ReadOnlySpan<float> scaleFactor = [1f / 0.229f, 1f / 0.224f, 1f / 0.225f];
        var planeLength = modelHeight * modelWidth;
        var tensorLength = 3 * planeLength;
        // The pool may hand back a larger array, so only the first tensorLength floats are wrapped
        // below. The buffer is returned in finally even if inference throws.
        var inputBuffer = ArrayPool<float>.Shared.Rent(tensorLength);

        try
        {
            // The padded Mat guarantees a continuous source, allowing one tight
            // channel-planar row loop rather than a Vec3b indexer call per pixel.
            {
                var sourcePointer = modelMat.DataPointer;
                var sourceStride = modelMat.Step();

                for (var y = 0; y < modelHeight; y++)
                {
                    // Rows are addressed through Step, the row stride in bytes, and each pixel is
                    // read as three consecutive bytes.
                    var row = (byte*)((nint)sourcePointer + y * sourceStride);
                    var rowOffset = y * modelWidth;

                    for (var x = 0; x < modelWidth; x++)
                    {
                        // Planar index is channel*plane + y*width + x. For a 960x544 input,
                        // channel 1 of pixel (2,1) lands at 522240 + 960 + 2.
                        for (var channel = 0; channel < 3; channel++)
                            inputBuffer[channel * planeLength + rowOffset + x] =
                                (row[x * 3 + channel] / 255f - mean[channel]) * scaleFactor[channel];
                    }
                }
            }

            var inputTensor = new DenseTensor<float>(new Memory<float>(inputBuffer, 0, tensorLength),
                [1, 3, modelHeight, modelWidth]);
            using var outputs = _session.Run([NamedOnnxValue.CreateFromTensor(_inputName, inputTensor)]);
            // The first output is read as an NCHW map, with dimensions 2 and 3 giving its height
            // and width.
            var output = outputs.First().AsTensor<float>();
            var height = output.Dimensions[2];
            var width = output.Dimensions[3];
            var outputValues = output.ToArray();
            using var heatmap = Mat.FromPixelData(height, width, MatType.CV_32FC1, outputValues);
            using var scaledHeatmap = new Mat();
            // Scaling probabilities by 255 into bytes lets the threshold and contour search run on
            // an 8-bit mask.
            heatmap.ConvertTo(scaledHeatmap, MatType.CV_8UC1, 255.0);
            // With BoxThreshold 0.3 the cutoff is (int)76.5 = 76, so only pixels above 76 become
            // foreground.
            using var binaryMask = scaledHeatmap.Threshold((int)(BoxThreshold * 255f), 255.0, ThresholdTypes.Binary);
            var contours = binaryMask.FindContoursAsArray(RetrievalModes.List, ContourApproximationModes.ApproxSimple);
            var boxes = new List<RotatedRect>(contours.Length);

            foreach (var contour in contours)
            {
                // Contours with fewer than three points cannot enclose an area and are skipped.
                if (contour.Length < 3)
                    continue;

                var rotatedRect = Cv2.MinAreaRect(contour);
                if (rotatedRect.Size.Width <= MinSize || rotatedRect.Size.Height <= MinSize)
                    continue;

                // Clamps the bounding box to the heatmap so the sub-matrix taken below stays
                // inside it.
                var bounds = Cv2.BoundingRect(contour).Intersect(new Rect(0, 0, width, height));
                if (bounds.Width <= 0 || bounds.Height <= 0)
                    continue;

                using var contourMask = new Mat(bounds.Size, MatType.CV_8UC1, Scalar.Black);
                // Shifts the contour points into coordinates local to bounds, so the polygon can
                // be filled into a mask of that small size.
                var localContour = contour.Select(p => new Point(p.X - bounds.X, p.Y - bounds.Y)).ToArray();
                Cv2.FillPoly(contourMask, [localContour], Scalar.White);
                // This sub-matrix views the float heatmap inside bounds. Averaging it under the
                // filled mask gives the mean probability inside the contour rather than the whole
                // rectangle.
                using var score = new Mat(heatmap, bounds);

                if ((float)score.Mean(contourMask).Val0 < BoxScoreThreshold)
                    continue;

                var area = rotatedRect.Size.Width * rotatedRect.Size.Height;
                var perimeter = 2f * (rotatedRect.Size.Width + rotatedRect.Size.Height);
                // The distance is ratio*area/perimeter: a 100x20 box gives 1.5*2000/240 = 12.5 and
                // grows to 125x45. At scale 0.5 it becomes 250x90 with its center doubled. The
                // angle is kept because scaling is uniform.
                var distance = UnclipRatio * area / perimeter;
                var expanded = new RotatedRect(
                    new Point2f((float)(rotatedRect.Center.X / scale), (float)(rotatedRect.Center.Y / scale)),
                    new Size2f((float)((rotatedRect.Size.Width + 2f * distance) / scale),
                        (float)((rotatedRect.Size.Height + 2f * distance) / scale)),
                    rotatedRect.Angle);

                boxes.Add(expanded);
            }

            return boxes.ToArray();
        }
        finally
        {
            ArrayPool<float>.Shared.Return(inputBuffer);
        }
    }

    /// <summary>
    /// Returns a new three-channel Mat owned by the caller for 4-, 1- or 3-channel input and throws
    /// for any other count. The recognizer reuses it.
    /// </summary>
    internal static Mat ToBgr(Mat src) =>
        src.Channels() switch
        {
            4 => src.CvtColor(ColorConversionCodes.BGRA2BGR),
            1 => src.CvtColor(ColorConversionCodes.GRAY2BGR),
            3 => src.Clone(),
            var channelCount => throw new NotSupportedException($"Unsupported channel count {channelCount}")
        };

    public void Dispose() => _session.Dispose();
}
