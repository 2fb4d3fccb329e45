using VelveNo.WindowsApp.Core.Host.Gates;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>
/// Seam for the user's Save Automatically toggle: a ticked box that occupies one RecorderLoop
/// automatic-monitoring queue slot (every slot, encoder probes included) and arms an Instant Replay
/// Requested entry, so detection tracks the game continuously and can satisfy its 30-second gate.
/// Reads the in-memory copy; no disk read on the log-on path.
/// </summary>
public interface IAutoRecordGate : IStartGate
{
    /// <summary>
    /// Whether Save Automatically is enabled (user toggle AND not compliance-forced off). Reads the
    /// in-memory copy; no disk read on the log-on path.
    /// </summary>
    bool IsAutoRecordEnabled { get; }

    /// <summary>Registers the app start session so the newly-enabled continuation clamp can see it.</summary>
    void RegisterSession(Guid sessionId, DateTimeOffset startTime);

    /// <summary>Unregisters an exited process-tree root.</summary>
    void UnregisterSession(Guid sessionId);

    /// <summary>Applies the current snapshot's 30-second session clamp to the in-memory enabled bit.</summary>
    bool CanContinueSession(Guid sessionId, DateTimeOffset sessionStart);

    /// <summary>
    /// Whether detected-title capture is enabled. The title gate consumes this to skip capture
    /// entirely, so it is the single source of truth for the title policy.
    /// </summary>
    bool IsTitleAutoRecordEnabled(string gameNameOrId);

    /// <summary>
    /// Whether capture is enabled for the given title and lobby, described by its
    /// <paramref name="canonicalLobbyType"/>, <paramref name="modeVariant"/> and optional
    /// <paramref name="lobbyBots"/> count.
    /// </summary>
    bool IsLobbyAutoRecordEnabled(string gameNameOrId, string canonicalLobbyType, string modeVariant, int? lobbyBots);

    /// <summary>
    /// Fires (from the cached-gate setter thread, synchronously in registration order) whenever the
    /// cached Save Automatically value actually changes. Not fired for an unchanged value. Owns events
    /// only -- runtime lifecycle effects stay with the supervisor/presentation subscribers.
    /// </summary>
    event Action<bool>? AutoRecordStateChanged;
}
