/*
 * Runs every registered startup participant as a hosted service. Participants are grouped into
 * stages ordered by stage value, and each stage is split into priority groups. Members of a group
 * start at the same time, and the groups run one after another. Each start has a timeout and is
 * recorded in a shared status map. Successful starts go into a locked list, so a failure anywhere
 * stops those participants in reverse order before the exception is rethrown. Stopping walks
 * stages and priorities in reverse, logs each participant's failure and carries on.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace VelveNo.WindowsApp.Core.Host.Startup;

/// <summary>
/// Central coordinator for managing the staged sequential application startup sequence.
/// Ensures deterministic, ordered startup with explicit failure detection and rollback.
/// </summary>
public sealed class StartupCoordinator : IHostedService
{
    private readonly ILogger<StartupCoordinator> _logger;
    private readonly StartupOptions _options;
    /// <summary>
    /// Sorted by ascending stage value once, in the constructor; StopAsync reads the same list
    /// backwards.
    /// </summary>
    private readonly List<StartupStage> _stages;
    /// <summary>
    /// Marked volatile so that threads reading Health see the latest state written during start or
    /// stop.
    /// </summary>
    private volatile StartupHealth _health = StartupHealth.Initializing;
    /// <summary>
    /// Filled in the order participants finish starting, not in the order they were declared.
    /// Participants in one priority group finish concurrently, so every access takes a lock on the
    /// list itself.
    /// </summary>
    private readonly List<IStartupParticipant> _startedParticipants = [];
    /// <summary>
    /// Keyed by participant name, so two participants with the same name share one entry, and the
    /// later write replaces the earlier one.
    /// </summary>
    private readonly ConcurrentDictionary<string, StartupParticipantStatus> _participantStatus = new();
    /// <summary>
    /// Times only the start sequence; LogStartupSummary reads its value after it has been stopped.
    /// </summary>
    private readonly Stopwatch _totalStopwatch = new();

    public StartupCoordinator(
        ILogger<StartupCoordinator> logger,
        IEnumerable<IStartupParticipant> participants,
        StartupOptions? options = null)
    {
        _logger = logger;
        // A null options argument falls back to StartupOptions.Default, which allows 30 s per
        // start, 10 s per stop and 5 s per rollback step.
        _options = options ?? StartupOptions.Default;

        // Group participants by stage and priority
        _stages = participants
            .GroupBy(p => p.Stage)
            .OrderBy(g => g.Key)
            .Select(g => new StartupStage
            {
                Stage = g.Key,
                Participants = g.OrderBy(p => p.Priority).ToList()
            })
            .ToList();

        _logger.LogInformation(
            "Startup coordinator initialized with {StageCount} stages, {TotalParticipants} participants",
            _stages.Count, participants.Count());
    }

    public StartupHealth Health => _health;

    /// <summary>
    /// Copies the dictionary, but the status objects inside are shared, so their State can still
    /// change after the copy is taken.
    /// </summary>
    public IReadOnlyDictionary<string, StartupParticipantStatus> ParticipantStatuses =>
        new Dictionary<string, StartupParticipantStatus>(_participantStatus);

    /// <summary>
    /// Stages run strictly in order, and the first exception stops any later stage from starting.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("🚀 Starting application with ordered startup sequence");
        _totalStopwatch.Start();
        _health = StartupHealth.Starting;

        try
        {
            foreach (var stage in _stages)
            {
                await StartStageAsync(stage, cancellationToken).ConfigureAwait(false);
            }

            _totalStopwatch.Stop();
            _health = StartupHealth.Healthy;

            // Mark startup completion
            StartupTimeline.Mark("startup-sequence-done");

            _logger.LogInformation(
                "✅ Application started successfully in {ElapsedMs}ms",
                _totalStopwatch.ElapsedMilliseconds);

            LogStartupSummary();
        }
        catch (Exception ex)
        {
            _totalStopwatch.Stop();
            _health = StartupHealth.Failed;

            _logger.LogError(ex,
                "❌ Application startup failed at {ElapsedMs}ms - initiating rollback",
                _totalStopwatch.ElapsedMilliseconds);

            // Rollback gets the same host token, so a cancelled host also limits how long the
            // rollback can take.
            await RollbackStartedParticipantsAsync(cancellationToken).ConfigureAwait(false);

            // The original exception is rethrown only after rollback finishes, so the host sees
            // the real cause of the failure.
            throw;
        }
    }

    /// <summary>
    /// Every participant in every stage is asked to stop, and the started list is not consulted.
    /// StopParticipantAsync catches its own errors, so this catch only sees failures outside those
    /// calls.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("🛑 Stopping application with ordered shutdown sequence");
        var stopwatch = Stopwatch.StartNew();
        _health = StartupHealth.Stopping;

        try
        {
            // AsEnumerable selects LINQ's Reverse, which returns a new sequence. List.Reverse
            // would flip _stages in place and change the order of a later start or summary.
            foreach (var stage in _stages.AsEnumerable().Reverse())
            {
                await StopStageAsync(stage, cancellationToken).ConfigureAwait(false);
            }

            stopwatch.Stop();
            _health = StartupHealth.Stopped;

            _logger.LogInformation(
                "✅ Application stopped successfully in {ElapsedMs}ms",
                stopwatch.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _health = StartupHealth.Failed;

            _logger.LogError(ex,
                "❌ Application shutdown error at {ElapsedMs}ms",
                stopwatch.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Groups the stage's participants by priority again: with priorities 0, 0, 5, both priority-0
    /// participants start together, and the priority-5 one starts only after both have finished.
    /// </summary>
    private async Task StartStageAsync(StartupStage stage, CancellationToken ct)
    {
        _logger.LogInformation(
            "▶️  Starting stage: {Stage} with {Count} participants",
            stage.Stage, stage.Participants.Count);

        var stageStopwatch = Stopwatch.StartNew();

        // Start participants by priority within stage
        var participantsByPriority = stage.Participants
            .GroupBy(p => p.Priority)
            .OrderBy(g => g.Key);

        foreach (var priorityGroup in participantsByPriority)
        {
            // Start all participants at same priority concurrently
            await Task.WhenAll(priorityGroup.Select(p => StartParticipantAsync(p, ct)))
                .ConfigureAwait(false);
        }

        // Wait for all participants in critical stages to signal ready
        if (IsCriticalStage(stage.Stage))
        {
            await WaitForStageReadinessAsync(stage, ct).ConfigureAwait(false);
        }

        stageStopwatch.Stop();
        _logger.LogInformation(
            "✅ Stage {Stage} completed in {ElapsedMs}ms",
            stage.Stage, stageStopwatch.ElapsedMilliseconds);
    }

    private async Task StartParticipantAsync(IStartupParticipant participant, CancellationToken ct)
    {
        // A fresh status object is created on each call and replaces any earlier entry with the
        // same name.
        var status = new StartupParticipantStatus
        {
            Name = participant.Name,
            Stage = participant.Stage,
            Priority = participant.Priority,
            State = ParticipantState.Starting,
            StartTime = DateTimeOffset.UtcNow
        };
        _participantStatus[participant.Name] = status;

        var participantStopwatch = Stopwatch.StartNew();

        // The linked source cancels when either the host token is cancelled or the startup timeout
        // elapses, and it is disposed when the method returns.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(_options.ParticipantStartupTimeout);

        try
        {
            _logger.LogDebug(
                "    Starting {Participant} (priority: {Priority})",
                participant.Name, participant.Priority);

            await participant.StartAsync(timeoutCts.Token).ConfigureAwait(false);

            participantStopwatch.Stop();
            status.State = ParticipantState.Started;
            status.StartDuration = participantStopwatch.Elapsed;

            lock (_startedParticipants)
            {
                // A participant is added only after its StartAsync has completed, so one that
                // fails or times out is never rolled back.
                _startedParticipants.Add(participant);
            }

            _logger.LogInformation(
                "    ✓ {Participant} started in {ElapsedMs}ms",
                participant.Name, participantStopwatch.ElapsedMilliseconds);

            // If it's a ReadinessParticipant, wait for ready signal
            if (participant is IStartupParticipantWithReadiness readinessParticipant)
            {
                status.State = ParticipantState.WaitingForReady;
                _logger.LogDebug("    Waiting for {Participant} to be ready", participant.Name);

                // The readiness wait uses the host token, not the timeout token, so it is not
                // limited by ParticipantStartupTimeout.
                await readinessParticipant.WaitForReadyAsync(ct).ConfigureAwait(false);

                status.State = ParticipantState.Ready;
                _logger.LogInformation("    ✓ {Participant} is ready", participant.Name);
            }
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            participantStopwatch.Stop();
            status.State = ParticipantState.TimedOut;
            status.StartDuration = participantStopwatch.Elapsed;

            _logger.LogError(
                "    ✗ {Participant} timed out after {ElapsedMs}ms",
                participant.Name, participantStopwatch.ElapsedMilliseconds);

            throw new TimeoutException($"Participant {participant.Name} startup timed out");
        }
        catch (Exception ex)
        {
            participantStopwatch.Stop();
            status.State = ParticipantState.Failed;
            status.StartDuration = participantStopwatch.Elapsed;
            // Only the message text is stored; the full exception is kept only in the log entry
            // and the rethrow.
            status.Error = ex.Message;

            _logger.LogError(ex,
                "    ✗ {Participant} failed after {ElapsedMs}ms",
                participant.Name, participantStopwatch.ElapsedMilliseconds);

            throw;
        }
    }

    /// <summary>
    /// Mirrors StartStageAsync in reverse: priority 5 stops first, then the priority-0 group, whose
    /// members stop concurrently.
    /// </summary>
    private async Task StopStageAsync(StartupStage stage, CancellationToken ct)
    {
        _logger.LogInformation(
            "▶️  Stopping stage: {Stage} with {Count} participants",
            stage.Stage, stage.Participants.Count);

        var stageStopwatch = Stopwatch.StartNew();

        // Stop in reverse priority order
        var participantsByPriority = stage.Participants
            .GroupBy(p => p.Priority)
            .OrderByDescending(g => g.Key);

        foreach (var priorityGroup in participantsByPriority)
        {
            await Task.WhenAll(priorityGroup.Select(p => StopParticipantAsync(p, ct)))
                .ConfigureAwait(false);
        }

        stageStopwatch.Stop();
        _logger.LogInformation(
            "✅ Stage {Stage} stopped in {ElapsedMs}ms",
            stage.Stage, stageStopwatch.ElapsedMilliseconds);
    }

    private async Task StopParticipantAsync(IStartupParticipant participant, CancellationToken ct)
    {
        var participantStopwatch = Stopwatch.StartNew();

        // There is no status entry when the participant never reached StartParticipantAsync; in
        // that case no status is updated, but StopAsync is still called.
        if (_participantStatus.TryGetValue(participant.Name, out var status))
        {
            status.State = ParticipantState.Stopping;
        }

        try
        {
            _logger.LogDebug("    Stopping {Participant}", participant.Name);

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each participant gets its own shutdown timeout, linked to the host token.
            timeoutCts.CancelAfter(_options.ParticipantShutdownTimeout);

            await participant.StopAsync(timeoutCts.Token).ConfigureAwait(false);

            participantStopwatch.Stop();

            if (status != null)
            {
                status.State = ParticipantState.Stopped;
                status.StopDuration = participantStopwatch.Elapsed;
            }

            _logger.LogInformation(
                "    ✓ {Participant} stopped in {ElapsedMs}ms",
                participant.Name, participantStopwatch.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            // The exception is swallowed here, so the WhenAll in StopStageAsync never faults
            // because of a participant and later groups still stop.
            participantStopwatch.Stop();

            if (status != null)
            {
                status.State = ParticipantState.StopFailed;
                status.StopDuration = participantStopwatch.Elapsed;
            }

            // Log but don't throw - continue stopping other participants
            _logger.LogError(ex,
                "    ✗ {Participant} stop failed after {ElapsedMs}ms",
                participant.Name, participantStopwatch.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Stops, one at a time, the participants that actually started, newest first. Each step has
    /// its own RollbackTimeout, and errors are logged but skipped. Status entries are not updated
    /// here, so they keep their start-time state.
    /// </summary>
    private async Task RollbackStartedParticipantsAsync(CancellationToken ct)
    {
        List<IStartupParticipant> toRollback;
        lock (_startedParticipants)
        {
            // A copy is made under the lock so that reversing and iterating it cannot race with
            // any still-running start that adds to the list.
            toRollback = [.. _startedParticipants];
            toRollback.Reverse(); // Rollback in reverse order
        }

        // Returns early when the failure happened before any participant had finished starting,
        // such as in the very first start call.
        if (toRollback.Count == 0) return;

        _logger.LogWarning("Rolling back {Count} started participants", toRollback.Count);

        foreach (var participant in toRollback)
        {
            try
            {
                using var rollbackCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                rollbackCts.CancelAfter(_options.RollbackTimeout);
                await participant.StopAsync(rollbackCts.Token).ConfigureAwait(false);

                _logger.LogInformation("    ✓ Rolled back {Participant}", participant.Name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "    ✗ Failed to rollback {Participant}", participant.Name);
                // Continue with rollback of other participants
            }
        }
    }

    /// <summary>
    /// Calls WaitForReadyAsync a second time on every readiness participant of the stage, all at
    /// once and with only the host token. The first call happened inside StartParticipantAsync.
    /// </summary>
    private async Task WaitForStageReadinessAsync(StartupStage stage, CancellationToken ct)
    {
        // For critical stages, ensure all participants signaled ready
        var readinessParticipants = stage.Participants
            .OfType<IStartupParticipantWithReadiness>()
            .ToList();

        if (readinessParticipants.Count == 0) return;

        _logger.LogDebug(
            "Waiting for {Count} participants to signal ready",
            readinessParticipants.Count);

        // They should already be marked ready from individual participant startup
        // This is a safety check
        await Task.WhenAll(readinessParticipants.Select(p => p.WaitForReadyAsync(ct)))
            .ConfigureAwait(false);
    }

    private bool IsCriticalStage(StartupStages stage) =>
        stage == StartupStages.Consumers || stage == StartupStages.Producers;

    /// <summary>
    /// Runs only after a fully successful start. A missing status prints "Unknown", and a missing
    /// duration prints "?". F0 rounds to whole milliseconds, so 12.6 ms is printed as "13".
    /// </summary>
    private void LogStartupSummary()
    {
        // Padding a one-character string to 60 gives a 60-character rule line.
        _logger.LogInformation("=".PadRight(60, '='));
        _logger.LogInformation("STARTUP SUMMARY");
        _logger.LogInformation("-".PadRight(60, '-'));

        foreach (var stage in _stages)
        {
            _logger.LogInformation("Stage: {Stage}", stage.Stage);
            foreach (var participant in stage.Participants)
            {
                var status = _participantStatus.GetValueOrDefault(participant.Name);
                var state = status?.State.ToString() ?? "Unknown";
                var duration = status?.StartDuration?.TotalMilliseconds.ToString("F0") ?? "?";
                _logger.LogInformation(
                    "  - {Name} (Priority: {Priority}, Status: {Status}, {Duration}ms)",
                    participant.Name, participant.Priority, state, duration);
            }
        }

        _logger.LogInformation("-".PadRight(60, '-'));
        _logger.LogInformation("Total startup time: {ElapsedMs}ms", _totalStopwatch.ElapsedMilliseconds);
        _logger.LogInformation("Health: {Health}", _health);
        _logger.LogInformation("=".PadRight(60, '='));
    }

    /// <summary>
    /// Holds one stage value with its participants, which the constructor has already sorted by
    /// priority.
    /// </summary>
    private class StartupStage
    {
        public required StartupStages Stage { get; init; }
        public required List<IStartupParticipant> Participants { get; init; }
    }
}
