/*
 * Connects match lifecycle handling to the event bus, disconnects it, and holds helpers shared by
 * the other parts of the coordinator. StartAsync registers ten handlers and StopAsync disposes
 * them, while a started flag keeps repeated starts from registering twice. DisposeAsync runs once:
 * it stops, then runs session teardown, then releases the timers. When a match is finalized, any
 * ending rating held for that match is taken under the state lock and applied in the background.
 * Buffered match data goes through a first-write-wins helper and a last-write-wins helper, and the
 * nested MatchState record holds the identity, timing and facts of the match in flight.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Events;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application;

/// <summary>
/// Single owner of match state - all match phase changes go through this coordinator.
/// </summary>
public sealed partial class MatchStateManager : IStartupParticipant, IAsyncDisposable, IMatchStateManager, IMatchStateProvider
{
    public static readonly TimeSpan EarlyExitFinalizationWindow = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long a pending lobby type stays eligible for merge into a later match.
    /// </summary>
    internal static readonly TimeSpan PendingLobbyTypeMaxAge = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Grace window before an unrecognized lobby header is treated as a termination signal.
    /// </summary>
    internal static readonly TimeSpan UnrecognizedLobbyHeaderWindow = TimeSpan.FromSeconds(10);

    // Evidence keys for a mode read on the load screen.
    private static readonly string[] LoadScreenModeEvidence =
    [
        "evidence.text.loading_mode_name",
        "evidence.text.load_screen_mode",
        "evidence.text.loading_mode_name_plain",
        "evidence.text.loadout_mode_name",
    ];

    /// <summary>
    /// Start the coordinator — subscribe to match lifecycle events.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A second call while started returns without subscribing again, so each event reaches
        // each handler only once.
        if (_started)
        {
            return Task.CompletedTask;
        }

        // Each subscription handle is kept in its own field so StopAsync can dispose exactly what
        // was registered here.
        _phaseChangedSubscription = _eventBus.Subscribe<MatchPhaseChangedEvent>(OnPhaseChangedAsync);
        _semanticEventSubscription = _eventBus.Subscribe<SemanticEventDetected>(OnSemanticEventDetectedAsync);
        _sealFactsSubscription = _eventBus.Subscribe<SealMatchFacts>(OnSealMatchFactsAsync);
        _recordingFinalizedSubscription = _eventBus.Subscribe<RecordingFinalized>(OnRecordingFinalizedAsync);
        _recordingStoppedSubscription = _eventBus.Subscribe<RecordingStoppedEvent>(OnRecordingStoppedAsync);
        _matchFinalizedSubscription = _eventBus.Subscribe<MatchFinalized>(OnMatchFinalizedAsync);
        _gameSwitchRequestedSubscription = _eventBus.Subscribe<GameSwitchRequested>(OnGameSwitchRequestedAsync);
        _matchAbortSubscription = _eventBus.Subscribe<MatchAbortDetected>(OnMatchAbortDetectedAsync);
        _recordingStartedSubscription = _eventBus.Subscribe<RecordingStartedEvent>(HandleRecordingStarted);
        _gameSessionEndedSubscription = _eventBus.Subscribe<GameSessionEnded>(OnGameSessionEndedAsync);
        // The flag is set only after every subscription exists, so a started coordinator always
        // has all ten handlers.
        _started = true;

        _logger.LogInformation("MatchStateManager started and subscribed to lifecycle events");

        return Task.CompletedTask;
    }

    /// <summary>
    /// Stop the coordinator — unsubscribe from events.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The null-conditional dispose and the nulling that follows let StopAsync run before
        // StartAsync, or run twice, without failing or disposing a handle twice.
        _semanticEventSubscription?.Dispose();
        _semanticEventSubscription = null;

        _phaseChangedSubscription?.Dispose();
        _phaseChangedSubscription = null;

        _sealFactsSubscription?.Dispose();
        _sealFactsSubscription = null;

        _recordingFinalizedSubscription?.Dispose();
        _recordingFinalizedSubscription = null;

        _recordingStoppedSubscription?.Dispose();
        _recordingStoppedSubscription = null;

        _matchFinalizedSubscription?.Dispose();
        _matchFinalizedSubscription = null;

        _gameSwitchRequestedSubscription?.Dispose();
        _gameSwitchRequestedSubscription = null;

        _matchAbortSubscription?.Dispose();
        _matchAbortSubscription = null;

        _recordingStartedSubscription?.Dispose();
        _recordingStartedSubscription = null;

        _gameSessionEndedSubscription?.Dispose();
        _gameSessionEndedSubscription = null;

        // Clearing the flag lets a later StartAsync subscribe again with fresh handles.
        _started = false;

        _logger.LogInformation("MatchStateManager stopped and unsubscribed");

        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the coordinator, runs the session-teardown body (<see cref="OnSessionEndingAsync"/>)
    /// and then disposes the internally-owned timers.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before the first await, so a second DisposeAsync that arrives while
        // teardown is still running returns at once.
        _disposed = true;

        // Unsubscribing first keeps new lifecycle events from reaching handlers while session
        // teardown changes state.
        await StopAsync(CancellationToken.None).ConfigureAwait(false);

        // default here is CancellationToken.None, so the teardown cannot be cancelled.
        await OnSessionEndingAsync(default).ConfigureAwait(false);

        // Either timer may never have been created, so both are disposed through null-conditional
        // calls after teardown has finished.
        _debounceTimer?.Dispose();
        _timeoutTimer?.Dispose();
    }

    private Task OnMatchFinalizedAsync(MatchFinalized e, CancellationToken ct)
    {
        // Nothing happens unless the held rating belongs to this match. If a rating is held for
        // match A and B is finalized, the value for A stays held.
        if (!TryTakeHeldEndingSr(e.MatchId.Value, out var held))
        {
            return Task.CompletedTask;
        }

        // Best-effort: the held ending rating is applied to the finalized match off the event handler.
        _ = ApplyEndingSrToPreviousMatchAsync(e.MatchId.Value, held.EndingSR, held.Confidence, CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The check and the clear happen inside one lock, so when two finalizations of the same match
    /// race, only one of them gets the held value and it is applied at most once.
    /// </summary>
    private bool TryTakeHeldEndingSr(Guid matchGuid, out (Guid MatchGuid, int EndingSR, float Confidence) held)
    {
        lock (_stateLock)
        {
            if (_heldEndingSr is { } heldValue && heldValue.MatchGuid == matchGuid)
            {
                held = heldValue;
                _heldEndingSr = null;
                return true;
            }
        }
        // On a miss the out value is the default tuple, which has an empty Guid and zero rating
        // and confidence.
        held = default;
        return false;
    }

    /// <summary>
    /// Enqueues the given match record to the outbox for cloud sync.
    /// </summary>
    private async Task EnqueueMatchForCloudSyncAsync(MatchRecord matchRecord, IOutboxRepository outboxRepository, IServiceProvider scopedServices, CancellationToken cancellationToken)
    {
        // Any failure while resolving, building, serializing or enqueueing, cancellation included,
        // is logged and swallowed, so the caller's save path is not interrupted.
        try
        {
            // The normalizer comes from the scope that the caller passed in, so it lives only as
            // long as that scope.
            var normalizer = scopedServices.GetRequiredService<Catalogs.Domain.Ports.IGameMetadataNormalizer>();
            var matchDto = await MatchCloudPayload.BuildAsync(matchRecord, normalizer, cancellationToken).ConfigureAwait(false);
            var payload = JsonSerializer.Serialize(matchDto);
            // Each call creates an entry with a new Id, so enqueueing the same match twice gives
            // two pending entries that share CorrelationGuid. The entry starts as Pending with
            // zero retries, and its timestamp comes from the injected clock.
            var entry = new OutboxEntry
            {
                Id = Guid.NewGuid(),
                Type = "MatchUpdated",
                PayloadJson = payload,
                Status = OutboxStatus.Pending,
                CorrelationGuid = matchRecord.MatchGuid,
                CreatedAt = _clock.UtcNow.UtcDateTime,
                RetryCount = 0
            };
            await outboxRepository.EnqueueAsync(entry, cancellationToken).ConfigureAwait(false);
            _logger.LogDebug("Enqueued updated match {MatchGuid} to Outbox for cloud sync", matchRecord.MatchGuid);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to enqueue match {MatchGuid} to Outbox", matchRecord.MatchGuid);
        }
    }

    private void TryAddPendingMatchData(string key, object? value)
    {
        // First-write-wins merge into _pendingMatchData, skipping null values.
        if (value is null)
        {
            return;
        }

        // An existing key is never overwritten. For example, adding map "A" and then map "B"
        // leaves "A" buffered.
        _pendingMatchData.TryAdd(key, value);
    }

    /// <summary>
    /// Last-write-wins store into _pendingMatchData: a value replaces the entry, and null removes
    /// it so that an older buffered value cannot outlive the reading that cleared it.
    /// </summary>
    private void SetPendingData(string key, object? value)
    {
        if (value is null)
        {
            _pendingMatchData.Remove(key);
            return;
        }

        // Setting "x" to 1 and then to 2 leaves 2. Setting it to null afterwards removes the entry
        // altogether.
        _pendingMatchData[key] = value;
    }

    /// <summary>
    /// Runtime state of the match currently in-flight - identity, timing,
    /// classification and fact slots accumulated between match start and finalization.
    /// </summary>
    private sealed partial record MatchState
    {
        /// <summary>
        /// Init-only members can change only through a with-expression copy, while members with
        /// setters can be written in place on the current instance.
        /// </summary>
        public required MatchId MatchId { get; init; }
        public required GameSessionId SessionId { get; init; }
        public required string Game { get; init; }
        public required string GameMode { get; init; }
        public string? ModeId { get; init; }
        public string? ModeVariant { get; init; }
        public bool ModeOnLoadScreen { get; init; }
        public string? PrivateGameCode { get; init; }
        public bool? EndedByHost { get; init; }
        public int? LobbyBots { get; init; }
        public string? MapName { get; init; }
        public float? MapConfidence { get; set; }
        public float? ModeConfidence { get; set; }
        public string? PolicyVersion { get; set; }
        public string? ExternalMatchId { get; set; }

        /// <summary>
        /// Like the other required members (MatchId, SessionId, Game, GameMode, FirstDetectionTime
        /// and LastConfidence), State has to be supplied when an instance is created.
        /// </summary>
        public required MatchLifecycleState State { get; init; }
        public required DateTimeOffset FirstDetectionTime { get; init; }
        public DateTimeOffset LastDetectionTime { get; init; }
        public DateTimeOffset? StartedTime { get; init; }
        public DateTimeOffset? ActiveSince { get; init; }
        public bool UserStarted { get; init; }
        public bool RecordingStarted { get; init; }
        public DateTimeOffset? EndedTime { get; init; }
        public DateTimeOffset? LastSemanticUpdate { get; set; }
        public int DetectionCount { get; init; }
        public required DetectionConfidence LastConfidence { get; init; }
        public string? MatchResult { get; set; }
        public int? TeamScore { get; set; }
        public int? OpposingTeamScore { get; set; }
        public string? LobbyType { get; set; }
        /// <summary>
        /// Each skill rating is paired with a confidence field of its own, so a starting or ending
        /// rating can be stored together with how sure the reading was.
        /// </summary>
        public int? StartingSkillRating { get; set; }
        public int? EndingSkillRating { get; set; }
        public float? StartingSRConfidence { get; set; }
        public float? EndingSRConfidence { get; set; }
        public string? InputType { get; set; }
        public string? ControllerName { get; set; }
        public int? DurationMs { get; set; }
        /// <summary>
        /// This stays false until the copy that records the recording stop sets it, because it is
        /// init-only.
        /// </summary>
        public bool RecordingStopped { get; init; }
    }
}
