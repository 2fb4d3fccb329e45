namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Onnx;

/// <summary>
/// Output of one recognition pass: the recognized text and its mean per-character confidence.
/// </summary>
/// <param name="Text">Recognized text.</param>
/// <param name="Score">Mean character probability, 0..1 .</param>
public readonly record struct OnnxRecognizerResult(string Text, float Score);
