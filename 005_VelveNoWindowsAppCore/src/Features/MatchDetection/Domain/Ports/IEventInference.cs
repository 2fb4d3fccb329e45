using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Extracts exact gated-region OCR text and publishes it under metadata["ocr_results"]; all phase
/// and outcome semantics are policy-owned operator document work.
/// </summary>
public interface IEventInference : IDisposable
{
    /// <summary>
    /// Updates the pipeline used to extract OCR result text. Called by consumer on hot-swap.
    /// </summary>
    void UpdateStrategy(
        IPolicyDetectionStrategy strategy);

    /// <summary>
    /// Adds exact gated-region text under metadata["ocr_results"]. Returns 0; callers obtain
    /// traceable published outputs from IPolicyEnginePublisher.LastPublishedIds.
    /// </summary>
    Task<int> DetectAndPublishAsync(
        GameSessionId sessionId,
        string gameId,
        OcrTextResults results,
        long timestampTicks,
        GamePhase phase,
        IReadOnlyDictionary<string, string> metadata,
        CancellationToken ct);

    /// <summary>
    /// Resets inference state (clears cached match ID and event history).
    /// </summary>
    void Reset();
}
