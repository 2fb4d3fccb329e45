/*
 * Tracks which game is running and which match is in progress from event-bus notifications, and
 * serves that context to gRPC clients either as a one-off snapshot or as a live stream. Each event
 * handler updates shared fields, then publishes a freshly built snapshot to the stream fan-out.
 * Game fields are volatile and written without a lock, while match fields are read and written
 * only under _matchLock. Stream callers get an immediate snapshot followed by every published
 * state until they cancel, the host stops, or Dispose completes the fan-out.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>
/// gRPC service for querying game state.
/// Subscribes to domain events to track the current game/match context
/// and provides it in response to IPC queries from Electron.
/// </summary>
public sealed class GameGrpcService : GameService.GameServiceBase, IDisposable
{
    private readonly ILogger<GameGrpcService> _logger;
    /// <summary>
    /// These three are read by BuildState without _matchLock, so a snapshot taken during a
    /// concurrent handler can mix old and new game values.
    /// </summary>
    private volatile bool _isRunning;
    private volatile GameId _gameId = GameId.Unspecified;
    private volatile string? _gameName;

    // Canonical game id (e.g. "cs2", "cod-mw4") — used to key catalog lookups.
    // Kept separate from the UI-facing _gameName.
    private volatile string _canonicalGameId = "unknown";

    // Match state (guarded by _matchLock)
    private string? _currentMatchId;
    private string? _currentMapName;
    private string? _currentGameMode;
    /// <summary>
    /// Set only by match-info updates and zeroed when a match or session ends; BuildState reports
    /// the larger of the two.
    /// </summary>
    private double _mapConfidence;
    private double _modeConfidence;
    private readonly object _matchLock = new();

    // Catalog metadata normalizer
    private readonly IGameMetadataNormalizer _metadataNormalizer;

    // Subscriptions (must be disposed to avoid a leak)
    private readonly IDisposable _sStarted, _sEnded, _sGameSwitched, _sMatchStarted, _sMatchEnded, _sMatchInfoUpdated;

    // Host application lifetime — lets bidi streams unblock when the host is shutting down.
    private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime? _lifetime;

    // Server->Electron stream fan-out.
    private readonly StreamFanout<GameState> _streams = new(capacity: 128);

    /// <summary>
    /// All six subscriptions are made here, so the service reflects only events raised after
    /// construction; lifetime may be null.
    /// </summary>
    public GameGrpcService(
        IEventBus bus,
        IGameMetadataNormalizer metadataNormalizer,
        ILogger<GameGrpcService> logger,
        Microsoft.Extensions.Hosting.IHostApplicationLifetime? lifetime = null)
    {
        _lifetime = lifetime;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _metadataNormalizer = metadataNormalizer ?? throw new ArgumentNullException(nameof(metadataNormalizer));

        // The bus is checked before any subscription so no partial set of handlers is registered.
        if (bus == null) throw new ArgumentNullException(nameof(bus));

        _sStarted = bus.Subscribe<GameSessionStarted>(OnStartedAsync);
        _sEnded   = bus.Subscribe<GameSessionEnded>(OnEndedAsync);
        _sGameSwitched = bus.Subscribe<GameSwitchRequested>(OnGameSwitchRequestedAsync);

        // Subscribe to match events
        _sMatchStarted = bus.Subscribe<MatchStarted>(OnMatchStartedAsync);
        _sMatchEnded = bus.Subscribe<MatchEnded>(OnMatchEndedAsync);
        _sMatchInfoUpdated = bus.Subscribe<MatchInfoUpdated>(OnMatchInfoUpdatedAsync);
    }

    /// <summary>
    /// Builds a new snapshot per call; nothing is cached.
    /// </summary>
    public override Task<GameState> GetGameState(Empty _request, ServerCallContext _ctx)
    {
        return Task.FromResult(BuildState());
    }

    public override async Task StreamGameState(Empty _request, IServerStreamWriter<GameState> stream, ServerCallContext ctx)
    {
        // Subscribing before the initial snapshot is written means states published in between are
        // queued for this caller rather than missed; disposing the subscription on exit detaches
        // it from the fan-out.
        var (reader, subscription) = _streams.Subscribe();
        using var sub = subscription;

        // send initial snapshot right away
        await stream.WriteAsync(BuildState()).ConfigureAwait(false);

        // Link the per-RPC token with the host lifetime — see GrpcStreamLifetime.
        using var linked = GrpcStreamLifetime.Link(ctx, _lifetime);
        // The loop ends when the linked token cancels or the fan-out is completed; cancellation is
        // swallowed and other errors are only logged, so the RPC returns normally in both cases.
        try
        {
            await foreach (var evt in reader.ReadAllAsync(linked.Token).ConfigureAwait(false))
            {
                await stream.WriteAsync(evt).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* client or host shut down */ }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Game state stream ended with error");
        }
    }

    /// <summary>
    /// Derives two ids from the same name. For example, "Counter-Strike 2" maps to GameId.Cs2 here,
    /// and its canonicalized form keys later catalog lookups.
    /// </summary>
    private Task OnStartedAsync(GameSessionStarted e, CancellationToken ct)
    {
        _isRunning = true;
        _gameName = e.GameName;

        // Map string game name to GameId enum
        _gameId = MapGameNameToId(e.GameName);

        // Canonical game id, used to key catalog lookups for map/mode names.
        _canonicalGameId = GameIdCanonicalizer.Canonicalize(e.GameName);

        _streams.Publish(BuildState());
        return Task.CompletedTask;
    }

    /// <summary>
    /// _gameName is left as is, so the next snapshot keeps the last name with phase NotInGame.
    /// </summary>
    private Task OnEndedAsync(GameSessionEnded e, CancellationToken ct)
    {
        _isRunning = false;
        _gameId = GameId.Unspecified;
        _canonicalGameId = "unknown";

        // Clear match state when game session ends
        lock (_matchLock)
        {
            _currentMatchId = null;
            _currentMapName = null;
            _currentGameMode = null;
            _mapConfidence = 0;
            _modeConfidence = 0;
        }

        _streams.Publish(BuildState());
        return Task.CompletedTask;
    }

    /// <summary>
    /// Leaves _isRunning and any current match untouched; only the game identity changes.
    /// </summary>
    private Task OnGameSwitchRequestedAsync(GameSwitchRequested e, CancellationToken ct)
    {
        _gameName = GameIdCanonicalizer.GetDisplayName(e.ToGameId);
        _gameId = MapCanonicalIdToGameId(e.ToGameId);
        _canonicalGameId = e.ToGameId; // already canonical (validated upstream)

        _logger.LogInformation("Game switched from {FromGame} to {ToGame} ({DisplayName})", e.FromGameId, e.ToGameId, _gameName);

        _streams.Publish(BuildState());
        return Task.CompletedTask;
    }

    /// <summary>
    /// Names are resolved before taking the lock because awaiting inside a lock is not allowed; a
    /// null or empty map or mode yields a null display value.
    /// </summary>
    private async Task OnMatchStartedAsync(MatchStarted e, CancellationToken ct)
    {
        // Resolve canonical raw codes to friendly catalog Display."en" strings; non-catalog games fall through untouched.
        string? mapDisplay = !string.IsNullOrEmpty(e.MapName) ? await _metadataNormalizer.GetMapDisplayNameAsync(_canonicalGameId, e.MapName!, ct) : null;
        string? modeDisplay = !string.IsNullOrEmpty(e.GameMode) ? await _metadataNormalizer.GetModeDisplayNameAsync(_canonicalGameId, e.GameMode!, e.ModeVariant, ct) : null;

        lock (_matchLock)
        {
            // Stored as a string because OnMatchInfoUpdatedAsync compares against the same
            // ToString form; confidences are not reset here.
            _currentMatchId = e.MatchId.Value.ToString();
            _currentMapName = mapDisplay;
            _currentGameMode = modeDisplay;
        }

        _logger.LogDebug("Match started: {GameMode} on {MapName}", e.GameMode, e.MapName ?? "unknown map");

        _streams.Publish(BuildState());
    }

    private Task OnMatchEndedAsync(MatchEnded e, CancellationToken ct)
    {
        lock (_matchLock)
        {
            _currentMatchId = null;
            _currentMapName = null;
            _currentGameMode = null;
            _mapConfidence = 0;
            _modeConfidence = 0;
        }

        _logger.LogDebug("Match ended");

        _streams.Publish(BuildState());
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike match start, this checks only for null, so an empty map or mode string is still
    /// passed to the normalizer.
    /// </summary>
    private async Task OnMatchInfoUpdatedAsync(MatchInfoUpdated e, CancellationToken ct)
    {
        // Resolve canonical raw codes to friendly catalog Display."en" strings; non-catalog games fall through untouched.
        string? mapDisplay = e.MapName != null ? await _metadataNormalizer.GetMapDisplayNameAsync(_canonicalGameId, e.MapName, ct) : null;
        string? modeDisplay = e.GameMode != null ? await _metadataNormalizer.GetModeDisplayNameAsync(_canonicalGameId, e.GameMode, e.ModeVariant, ct) : null;

        // Publishes only if something was applied. Updates for another match id, or arriving when
        // no match is active, are dropped; with match "A" active, an update for "B" changes
        // nothing.
        bool changed = false;
        lock (_matchLock)
        {
            // Only update if this is for the current match
            if (_currentMatchId != null && _currentMatchId == e.MatchId.Value.ToString())
            {
                if (mapDisplay != null)
                {
                    _currentMapName = mapDisplay;
                    // A missing confidence becomes 0, which lowers the reported maximum only if
                    // mode confidence is also low.
                    _mapConfidence = e.MapConfidence ?? 0;
                    changed = true;
                }

                if (modeDisplay != null)
                {
                    _currentGameMode = modeDisplay;
                    _modeConfidence = e.ModeConfidence ?? 0;
                    changed = true;
                }
            }
        }

        if (changed)
        {
            _logger.LogDebug("Match info updated: {GameMode} on {MapName} (map conf: {MapConf}, mode conf: {ModeConf})",
                modeDisplay ?? e.GameMode, mapDisplay ?? e.MapName, e.MapConfidence, e.ModeConfidence);

            _streams.Publish(BuildState());
        }
    }

    /// <summary>
    /// Phase is derived as follows: not running gives NotInGame, running with no match gives
    /// InMenus, and running with a match gives InMatch. A match with no running session keeps
    /// NotInGame but still carries match info.
    /// </summary>
    private GameState BuildState()
    {
        var state = new GameState
        {
            GameId = _gameId,
            GameName = _gameName ?? string.Empty,
            GamePhase = _isRunning ? GamePhase.InMenus : GamePhase.NotInGame
        };

        // Add match info if available
        lock (_matchLock)
        {
            if (_currentMatchId != null)
            {
                // Confidence is the larger of the two, so map 0.6 and mode 0.9 reports 0.9.
                state.Match = new MatchInfo
                {
                    MatchId = _currentMatchId,
                    GameMode = _currentGameMode ?? string.Empty,
                    MapName = _currentMapName ?? string.Empty,
                    Confidence = Math.Max(_mapConfidence, _modeConfidence)
                };
                if (_isRunning) state.GamePhase = GamePhase.InMatch;
            }
        }

        return state;
    }

    /// <summary>
    /// Checks run in order on a lowercased substring, so "Call of Duty: Warzone" yields Warzone
    /// because the warzone test comes first.
    /// </summary>
    private static GameId MapGameNameToId(string? gameName)
    {
        if (gameName == null) return GameId.Unspecified;

        var lower = gameName.ToLowerInvariant();

        if (lower.Contains("warzone")) return GameId.Warzone;
        if (lower.Contains("call of duty") || lower.Contains("cod")) return GameId.CallOfDuty;
        if (lower.Contains("counter-strike 2") || lower.Contains("cs2")) return GameId.Cs2;
        if (lower.Contains("valorant")) return GameId.Valorant;

        return GameId.Unspecified;
    }

    /// <summary>
    /// Requires an exact match after lowercasing, so "COD-WZ" gives Warzone and any unlisted id
    /// gives Unspecified.
    /// </summary>
    private static GameId MapCanonicalIdToGameId(string? canonicalId)
    {
        if (string.IsNullOrWhiteSpace(canonicalId)) return GameId.Unspecified;

        return canonicalId.ToLowerInvariant() switch
        {
            "cod-bo6" => GameId.CallOfDuty,
            "cod-bo7" => GameId.CallOfDuty,
            "cod-mw4" => GameId.CallOfDuty,
            "cod-wz"  => GameId.Warzone,
            "cs2"     => GameId.Cs2,
            "valorant" => GameId.Valorant,
            _ => GameId.Unspecified
        };
    }

    /// <summary>
    /// Detaches all six handlers first so no further publishes arrive, then completes the fan-out
    /// so open stream loops can finish.
    /// </summary>
    public void Dispose()
    {
        _sStarted.Dispose();
        _sEnded.Dispose();
        _sGameSwitched.Dispose();
        _sMatchStarted.Dispose();
        _sMatchEnded.Dispose();
        _sMatchInfoUpdated.Dispose();
        _streams.Complete();
    }
}
