/*
 * Serves two gRPC calls to the UI: a server stream that relays events from UiEventHub, and a unary
 * call that returns a snapshot of the current game session and match. The stream first sends a
 * connected marker. It then subscribes and forwards queued events until the call is cancelled or
 * the host lifetime ends, and it unsubscribes on every exit. The snapshot joins
 * MatchStateManager's current state with the current game session and maps the lifecycle state to
 * the gRPC enum. It also fills map and mode with display names from the metadata normalizer.
 */
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Host.Ipc;

public sealed class UiEventsGrpcService : UiEventsService.UiEventsServiceBase
{
    private readonly UiEventHub _hub;
    private readonly VelveNo.WindowsApp.Core.Features.MatchSession.Application.MatchStateManager _matchStateManager;
    private readonly VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports.IGameSessionQuery _gameSessionQuery;
    private readonly IClock _clock;
    private readonly IGameMetadataNormalizer _metadataNormalizer;
    /// <summary>
    /// Optional: it is passed with the call context to GrpcStreamLifetime.Link, which supplies the
    /// token that ends the event stream.
    /// </summary>
    private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime? _lifetime;

    public UiEventsGrpcService(
        UiEventHub hub,
        VelveNo.WindowsApp.Core.Features.MatchSession.Application.MatchStateManager matchStateManager,
        VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports.IGameSessionQuery gameSessionQuery,
        IClock clock,
        IGameMetadataNormalizer metadataNormalizer,
        Microsoft.Extensions.Hosting.IHostApplicationLifetime? lifetime = null)
    {
        _hub = hub;
        _matchStateManager = matchStateManager;
        _gameSessionQuery = gameSessionQuery;
        _clock = clock;
        _metadataNormalizer = metadataNormalizer;
        _lifetime = lifetime;
    }

    public override async Task StreamGameEvents(Empty request, IServerStreamWriter<GameEvent> stream, ServerCallContext ctx)
    {
        // The marker is sent before subscribing, so the client gets it even if no event ever
        // arrives; only events published after Subscribe are relayed.
        await stream.WriteAsync(new GameEvent { Type = GameEventType.StreamConnected, TsUnixMs = _clock.UtcNow.ToUnixTimeMilliseconds() });
        (var reader, var unsubscribe) = _hub.Subscribe();
        using var linked = GrpcStreamLifetime.Link(ctx, _lifetime);
        try
        {
            // The finally block unsubscribes whether the loop ends by cancellation, a failed write
            // or the reader finishing.
            await foreach (var ev in reader.ReadAllAsync(linked.Token))
            {
                await stream.WriteAsync(ev);
            }
        }
        finally { unsubscribe(); }
    }

    public override async Task<ActiveMatchSnapshot> GetActiveMatchSnapshot(GetSnapshotRequest request, ServerCallContext context)
    {
        var matchState = _matchStateManager.GetCurrentState();
        VelveNo.WindowsApp.Core.Features.GameSession.Models.GameSessionInfo? gameSession = null;
        // A SessionId that parses as a Guid must match the current session, or gameSession stays
        // null. An empty or unparsable SessionId falls through to the current session.
        if (!string.IsNullOrEmpty(request.SessionId) && Guid.TryParse(request.SessionId, out var requestedId))
        {
            var current = _gameSessionQuery.GetCurrent();
            if (current?.SessionId == requestedId)
            {
                gameSession = current;
            }
        }
        else
        {
            gameSession = _gameSessionQuery.GetCurrent();
        }

        // With no match state the reply is either fully empty or carries only session, game and
        // the current time, always as Unspecified.
        if (matchState == null)
        {
            if (gameSession == null)
            {
                return new ActiveMatchSnapshot { State = ActiveMatchSnapshot.Types.State.Unspecified };
            }

            return new ActiveMatchSnapshot
            {
                SessionId = gameSession.SessionId.ToString(),
                Game = VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.GameIdCanonicalizer.Canonicalize(gameSession.GameName),
                State = ActiveMatchSnapshot.Types.State.Unspecified,
                LastUpdateUnixMs = _clock.UtcNow.ToUnixTimeMilliseconds(),
            };
        }

        // A match without a session returns a bare Unspecified snapshot, and the match data is
        // dropped.
        if (gameSession == null)
        {
            return new ActiveMatchSnapshot { State = ActiveMatchSnapshot.Types.State.Unspecified };
        }

        var gameId = VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.GameIdCanonicalizer.Canonicalize(gameSession.GameName);
        // Mapeo del estado de ciclo de vida al estado del snapshot gRPC.
        var stateEnum = matchState.State switch
        {
            VelveNo.WindowsApp.Core.Features.MatchSession.Application.MatchStateManager.MatchLifecycleState.Pending => ActiveMatchSnapshot.Types.State.Pending,
            VelveNo.WindowsApp.Core.Features.MatchSession.Application.MatchStateManager.MatchLifecycleState.Started => ActiveMatchSnapshot.Types.State.InMatch,
            VelveNo.WindowsApp.Core.Features.MatchSession.Application.MatchStateManager.MatchLifecycleState.Ending => ActiveMatchSnapshot.Types.State.PostMatch,
            _ => ActiveMatchSnapshot.Types.State.Unspecified,
        };
        var snapshot = new ActiveMatchSnapshot
        {
            SessionId = gameSession.SessionId.ToString(),
            MatchId = matchState.MatchId.ToString(),
            Game = gameId,
            State = stateEnum,
            StartedAtUnixMs = matchState.StartedTime?.ToUnixTimeMilliseconds() ?? 0L,
            LastUpdateUnixMs = matchState.LastSemanticUpdate?.ToUnixTimeMilliseconds()
                ?? matchState.StartedTime?.ToUnixTimeMilliseconds()
                ?? _clock.UtcNow.ToUnixTimeMilliseconds(),
        };

        // Enriquecimiento con nombres visibles localizados + confianza.
        if (!string.IsNullOrEmpty(matchState.MapName))
        {
            // Confidence is copied only when a map name exists, so a missing map leaves both
            // fields at their proto defaults.
            snapshot.Map = await _metadataNormalizer.GetMapDisplayNameAsync(gameId, matchState.MapName, context.CancellationToken);
            snapshot.MapConf = matchState.MapConfidence;
        }

        if (!string.IsNullOrEmpty(matchState.GameMode))
        {
            // Mode uses the same rule, and the variant is passed to the normalizer for the display
            // name.
            snapshot.Mode = await _metadataNormalizer.GetModeDisplayNameAsync(gameId, matchState.GameMode, matchState.ModeVariant, context.CancellationToken);
            snapshot.ModeConf = matchState.ModeConfidence;
        }

        if (!string.IsNullOrEmpty(matchState.PolicyVersion))
        {
            snapshot.PolicyVersion = matchState.PolicyVersion;
        }

        return snapshot;
    }
}
