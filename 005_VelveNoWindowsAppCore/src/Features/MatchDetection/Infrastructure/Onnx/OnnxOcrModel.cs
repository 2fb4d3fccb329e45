namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Onnx;

/// <summary>
/// The on-disk artifacts the ONNX OCR pipeline loads: detection model, recognition model, and vocab.
/// </summary>
/// <param name="DetectorPath">Full path to the detection model file.</param>
/// <param name="RecognizerPath">Full path to the recognition model file.</param>
/// <param name="Characters">Character vocabulary, ordered by class index.</param>
public sealed record OnnxOcrModel(
    string DetectorPath,
    string RecognizerPath,
    IReadOnlyList<string> Characters);
