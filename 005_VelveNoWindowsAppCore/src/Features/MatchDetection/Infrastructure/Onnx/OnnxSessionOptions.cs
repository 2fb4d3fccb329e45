/*
 * Builds the ONNX Runtime session settings that the text detector and recognizer share: every
 * graph optimization, sequential execution, one inter-op thread, warning-level logging and an
 * optional CPU memory arena.
 */
using Microsoft.ML.OnnxRuntime;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Onnx;

internal static class OnnxSessionOptions
{
    public static SessionOptions Create(int intraOpThreads, bool enableCpuMemArena = true) =>
        new()
        {
            IntraOpNumThreads = Math.Max(1, intraOpThreads),
            InterOpNumThreads = 1,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING,
            EnableCpuMemArena = enableCpuMemArena
        };
}
