/*
 * Turns ranked-lobby SR readings from semantic detection events into outbox entries. Each
 * lobby_detected event is filtered by lobby type, SR range and GameId. It is then passed to a
 * shared tracker, which decides whether the reading is confirmed and outside the post throttle;
 * only then is a payload serialized and enqueued, and the post recorded. A finalized match clears
 * the throttle for every game. Subscribe must run before events are handled, and Dispose releases
 * both subscriptions.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.Core.Domain.Constants;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.RankObservation.Domain;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.RankObservation.Application;














public sealed class RankObservationPolicy : IEventSubscriber, IDisposable
{
private const string RankObservationEntryType = "rank_observation";
private const string LobbyDetectedSemanticType = "lobby_detected";
private const int MinSr = 0;
private const int MaxSr = 99999;

private readonly IEventBus _eventBus;
private readonly IServiceScopeFactory _scopeFactory;
private readonly IClock _clock;
private readonly RankObservationOptions _options;
private readonly ILogger<RankObservationPolicy> _logger;
private readonly RankObservationTracker _tracker;

private IDisposable? _subscription;
private IDisposable? _matchFinalizedSubscription;

public RankObservationPolicy(
IEventBus eventBus,
IServiceScopeFactory scopeFactory,
IClock clock,
IOptions<RankObservationOptions> options,
ILogger<RankObservationPolicy> logger)
{
_eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
_scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
_clock = clock ?? throw new ArgumentNullException(nameof(clock));
_options = options?.Value ?? throw new ArgumentNullException(nameof(options));
_logger = logger ?? throw new ArgumentNullException(nameof(logger));
// The tracker constructor throws ArgumentOutOfRangeException when ConfirmationReads is below 1.
_tracker = new RankObservationTracker(_options.ConfirmationReads, _options.MinPostInterval);
}

public void Subscribe()
{
_subscription = _eventBus.Subscribe<SemanticEventDetected>(OnSemanticEventDetectedAsync);
_matchFinalizedSubscription = _eventBus.Subscribe<MatchFinalized>(OnMatchFinalizedAsync);
_logger.LogInformation(
"[RankObservationPolicy] Subscribed to SemanticEventDetected and MatchFinalized events");
}





/// <summary>
/// Clearing every game's last post time lets the next confirmed read post immediately, even inside
/// MinPostInterval.
/// </summary>
private Task OnMatchFinalizedAsync(MatchFinalized e, CancellationToken ct)
{
_tracker.OpenThrottleWindow();
_logger.LogDebug(
"[RankObservation] Match {MatchId} finalized - post throttle reopened for the next confirmed lobby read",
e.MatchId);
return Task.CompletedTask;
}

private async Task OnSemanticEventDetectedAsync(SemanticEventDetected e, CancellationToken ct)
{
try
{
if (e.SemanticType != LobbyDetectedSemanticType)
{
return;
}

// Lobby types are compared after normalization, so only values that normalize to ranked_play pass.
if (!e.Data.TryGetValue("lobby_type", out var lobbyType)
|| AnalysisLobbyTypes.Normalize(lobbyType) != "ranked_play")
{
return;
}

// Missing, non-numeric or out-of-range SR values (outside 0 to 99999) are dropped without logging.
if (!e.Data.TryGetValue("sr", out var srString)
|| !int.TryParse(srString, out var sr)
|| sr < MinSr
|| sr > MaxSr)
{
return;
}

if (!e.Data.TryGetValue("GameId", out var gameId) || string.IsNullOrWhiteSpace(gameId))
{
_logger.LogDebug(
"[RankObservation] Ranked lobby SR event missing GameId, skipping");
return;
}

var nowUtc = _clock.UtcNow;
// With three confirmation reads, SR 2500 seen three times in a row returns true on the third read;
// a different value in between restarts the count.
if (!_tracker.ShouldPost(gameId, sr, nowUtc))
{
_logger.LogDebug(
"[RankObservation] SR {Sr} recorded for game {GameId}, not posting (unconfirmed or throttled)",
sr, gameId);
return;
}

var payload = new RankObservationPayload(
Game: gameId,
Sr: sr,
Confidence: e.Score,
ObservedAtUtc: nowUtc.UtcDateTime);

// The repository and owner lookups come from a scope created for this enqueue and disposed when
// the method returns.
await using var scope = _scopeFactory.CreateAsyncScope();
var outboxRepository = scope.ServiceProvider.GetRequiredService<IOutboxRepository>();
// When no sync owner is registered, the entry is enqueued without an owner id.
var syncOwner = scope.ServiceProvider.GetService<ISyncOwner>();
var owner = syncOwner is null ? null : await syncOwner.GetCurrentAsync(ct);

await outboxRepository.EnqueueAsync(
new OutboxEntry
{
Type = RankObservationEntryType,
PayloadJson = JsonSerializer.Serialize(payload),
CorrelationGuid = Guid.NewGuid(),
OwnerLocalUserId = owner?.LocalUserId,
},
ct);

// Recorded only after a successful enqueue; if enqueue throws, the catch below logs it and no post
// time is set, so a later read can retry.
_tracker.MarkPosted(gameId, nowUtc);

_logger.LogInformation(
"[RankObservation] Enqueued rank observation for game {GameId}: SR={Sr}, confidence={Confidence:F2}",
gameId, sr, e.Score);
}
catch (Exception ex)
{
// Logging here keeps the exception from propagating to the event bus.
_logger.LogError(ex, "[RankObservation] Failed to process SemanticEventDetected for rank observation");
}
}

public void Dispose()
{
_subscription?.Dispose();
_matchFinalizedSubscription?.Dispose();
_logger.LogDebug("RankObservationPolicy disposed");
}
}
