/*
 * Reads the text in one cropped image with an ONNX recognition model and returns the decoded
 * string with an average confidence. Run resizes the crop to height 48 while keeping its aspect
 * ratio and fills a pooled buffer with a channel-planar tensor scaled to [-1, 1]. It then runs the
 * session and hands the output to Decode. Decode takes the best class at each step, drops blanks
 * and repeats, and maps class indices to the constructor's character list through IndexToChar.
 */
using System.Buffers;
using System.Text;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Onnx;

public sealed class OnnxTextRecognizer : IDisposable
{
    /// <summary>
    /// Fixed input height; only the width varies with the crop.
    /// </summary>
    public const int ModelHeight = 48;
    private readonly InferenceSession _session;
    private readonly string _inputName;
    private readonly IReadOnlyList<string> _characters;

    public OnnxTextRecognizer(string modelPath, IReadOnlyList<string> characters,
        int intraOpThreads = 1, bool enableCpuMemArena = true)
    {
        _session = new InferenceSession(modelPath, OnnxSessionOptions.Create(intraOpThreads, enableCpuMemArena));
        _inputName = _session.InputMetadata.Keys.First();
        _characters = characters ?? throw new ArgumentNullException(nameof(characters));
    }

    public unsafe OnnxRecognizerResult Run(Mat src)
    {
        ArgumentNullException.ThrowIfNull(src);

        // An empty crop yields empty text with zero confidence instead of throwing.
        if (src.Empty())
            return new OnnxRecognizerResult(string.Empty, 0f);

        using var imageMat = OnnxTextDetector.ToBgr(src);

        // Fixed-height recognizer resize: height 48, preserve aspect ratio,
        // round up width.
        var aspectRatio = 1.0 * imageMat.Width / imageMat.Height;
        // A 200x40 crop has ratio 5 and becomes 240x48. A 1x1000 crop gives 0.048, which Ceiling
        // rounds to 1; Math.Max keeps the width at least 1.
        var modelWidth = Math.Max(1, (int)Math.Ceiling(aspectRatio * ModelHeight));

        using var modelMat = imageMat.Resize(new Size(modelWidth, ModelHeight), 0, 0, InterpolationFlags.Linear);

        var planeLength = ModelHeight * modelWidth;
        var tensorLength = 3 * planeLength;
        // A rented array can be longer than needed, so only tensorLength values are wrapped. The
        // array goes back to the pool in finally.
        var inputBuffer = ArrayPool<float>.Shared.Rent(tensorLength);

        try
        {
            // The resized source row is contiguous; one pointer per row avoids a
            // Vec3b indexer call for every pixel before model execution.
            {
                var sourcePointer = modelMat.DataPointer;
                var sourceStride = modelMat.Step();

                for (var y = 0; y < ModelHeight; y++)
                {
                    var row = (byte*)((nint)sourcePointer + y * sourceStride);
                    var rowOffset = y * modelWidth;

                    for (var x = 0; x < modelWidth; x++)
                    {
                        // Maps each byte from 0..255 to -1..1 in its channel plane: 0 gives -1 and
                        // 255 gives 1.
                        inputBuffer[rowOffset + x] = row[x * 3] * (2f / 255f) - 1f;
                        inputBuffer[planeLength + rowOffset + x] = row[x * 3 + 1] * (2f / 255f) - 1f;
                        inputBuffer[2 * planeLength + rowOffset + x] = row[x * 3 + 2] * (2f / 255f) - 1f;
                    }
                }
            }

            var inputTensor = new DenseTensor<float>(new Memory<float>(inputBuffer, 0, tensorLength),
                [1, 3, ModelHeight, modelWidth]);
            using var outputs = _session.Run([NamedOnnxValue.CreateFromTensor(_inputName, inputTensor)]);
            return Decode(outputs.First().AsTensor<float>());
        }
        finally
        {
            ArrayPool<float>.Shared.Return(inputBuffer);
        }
    }

    private OnnxRecognizerResult Decode(Tensor<float> output)
    {
        // The output is read as [batch, steps, classes], with one row of class scores per time
        // step.
        var steps = output.Dimensions[1];
        var classes = output.Dimensions[2];

        // A forward-strided dense tensor is read in place; any other tensor is first copied into
        // an array.
        var outputValues = output is DenseTensor<float> { IsReversedStride: false } dense
            ? dense.Buffer.Span
            : output.ToArray();

        var characters = new StringBuilder();
        var totalConfidence = 0f;
        var previousIndex = -1;

        for (var step = 0; step < steps; step++)
        {
            // On ties the earlier class wins, because only a strictly greater score replaces the
            // best.
            var bestIndex = 0;
            var bestScore = float.MinValue;
            var rowOffset = step * classes;

            for (var candidate = 0; candidate < classes; candidate++)
            {
                var score = outputValues[rowOffset + candidate];
                if (score > bestScore)
                {
                    bestScore = score;
                    bestIndex = candidate;
                }
            }

            // For example, the step classes [0,5,5,0,5,7] emit 5, 5, 7: the repeat is collapsed
            // and the blank between the two 5s keeps them apart. At step 0 previousIndex is -1, so
            // no repeat can suppress it.
            if (bestIndex != 0 && (step <= 0 || bestIndex != previousIndex))
            {
                // PP-OCR character dictionaries do not include the CTC blank, so
                // model class 0 is blank and dictionary entry index maps to class
                // index + 1. The confidence average counts only emitted characters.
                characters.Append(IndexToChar(bestIndex));
                totalConfidence += bestScore;
            }

            previousIndex = bestIndex;
        }

        var text = characters.ToString();
        // Summed scores are divided by the text length, which equals the number of emitted steps
        // when every dictionary entry is one character.
        return new OnnxRecognizerResult(text, text.Length == 0 ? 0f : totalConfidence / text.Length);
    }

    private string IndexToChar(int index)
    {
        // Classes past the end of the dictionary map to a space: with 95 entries, class 96 becomes
        // index 95 and returns " ".
        var adjustedIndex = index - 1;
        return adjustedIndex < _characters.Count
            ? _characters[adjustedIndex]
            : " ";
    }

    public void Dispose() => _session.Dispose();
}
