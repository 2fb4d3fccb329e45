using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Per-game OCR detection contract. Each game implements exactly one strategy.
/// Pure — no I/O, no side effects, no logging within classification methods.
/// </summary>
public interface IGameDetectionStrategy
{
    /// <summary>
    /// Gets the stable game identifier matching the game catalog.
    /// </summary>
    string GameId { get; }

    /// <summary>
    /// Gets the human-readable display name of the game.
    /// </summary>
    string GameDisplayName { get; }

    /// <summary>
    /// Gets the version of this strategy's detection logic.
    /// Incremented when detection rules change.
    /// Stamped into every detection event for calibration traceability.
    /// </summary>
    string Version { get; }

    /// <summary>
    /// Classifies OCR text results as a match start event.
    /// Must return non-null when match is confidently detected.
    /// Return null when signal is below threshold or contradicted.
    /// </summary>
    /// <param name="results">Normalized OCR text and confidence results.</param>
    /// <returns>
    /// OcrMatchSignal if confidence >= StartConfidenceThreshold.
    /// null otherwise — do NOT return low-confidence signals as non-null.
    /// </returns>
    OcrMatchSignal? TryDetectStart(OcrTextResults results);

    /// <summary>
    /// Classifies OCR text results as a match end event.
    /// Must return non-null when match end is confidently detected.
    /// </summary>
    /// <param name="results">Normalized OCR text and confidence results.</param>
    /// <returns>
    /// OcrEndSignal if confidence >= EndConfidenceThreshold.
    /// null otherwise.
    /// </returns>
    OcrEndSignal? TryDetectEnd(OcrTextResults results);

    /// <summary>
    /// Gets the OCR region plan to scan while the game is in the given phase.
    /// </summary>
    /// <param name="phase">Current game phase.</param>
    OcrRegionPlan GetRegionsForPhase(VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GamePhase phase);

    /// <summary>
    /// Minimum confidence to accept a start detection.
    /// </summary>
    float StartConfidenceThreshold => 0.75f;

    /// <summary>
    /// Minimum confidence to accept an end detection.
    /// </summary>
    float EndConfidenceThreshold => 0.75f;

    /// <summary>
    /// Extracts recovered game context metadata from flexible HUD or completion screens.
    /// Returns a dictionary of metadata key-value pairs to include in the MatchOutcomeRecord.
    /// Keys may include: hero, gamemode, duration, kda.
    /// Return null if no metadata can be extracted.
    /// Pure — no I/O, no side effects.
    /// </summary>
    /// <param name="results">Normalized OCR text results.</param>
    /// <param name="phase">Current game phase to determine which ROI slots to parse.</param>
    /// <returns>Dictionary of recovered metadata, or null if extraction fails/not applicable.</returns>
    IReadOnlyDictionary<string, string>? ExtractMetadata(OcrTextResults results, VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GamePhase phase)
    {
        // Default returns null, so a strategy that does not override this contributes no metadata.
        return null;
    }
}
