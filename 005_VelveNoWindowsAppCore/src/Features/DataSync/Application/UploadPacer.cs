using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Events;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.GameSession.Models;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application;

/// <summary>
/// Holds upload network I/O for the duration of a match recording and releases it when the
/// recording ends.
/// </summary>
/// <remarks>
/// The pacer decides against the current orchestrator snapshot, on every game-session and recording event,
/// which also catches a match whose game process exited without its GameSessionEnded reaching the host.
/// </remarks>
public sealed class UploadPacer : IUploadPacer, IEventSubscriber, IDisposable
{
    /// <summary>How often the session's process is probed once it is the current session.</summary>
    private static readonly TimeSpan ProcessCheckInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How long a dead-but-still-listed session may go without being reaped before the failure is escalated
    /// to Error level.
    /// </summary>
    internal static readonly TimeSpan LostSessionGrace = TimeSpan.FromSeconds(60);

    private readonly IGameSessionQuery _sessions;
    /// <summary>The orchestrator is resolved on demand.</summary>
    private readonly Lazy<IRecordingOrchestrator> _recordings;
    private readonly IEventBus _eventBus;
    private readonly IClock _clock;
    private readonly ILogger<UploadPacer> _logger;
    private readonly Func<int, bool> _isProcessRunning;

    /// <summary>One upload pipeline's allowance while nothing is holding - the configured parallelism.</summary>
    private readonly UploadAllowance _released;

    /// <summary>Upper bound on one hold.</summary>
    private readonly TimeSpan _maxHold;

    private readonly List<IDisposable> _subscriptions = new();
    private readonly object _gate = new();

    // All fields below are only touched with _gate held.

    /// <summary>Recording a hold was computed for; null when nothing holds uploads.</summary>
    private RecordingId? _holdingRecording;
    /// <summary>When the current hold recording was first seen holding - the base of the stale-hold ceiling.</summary>
    private DateTimeOffset _holdingSince;
    private bool _staleHoldLogged;

    /// <summary>Recording uploads are allowed to outrun the match for, at the operator's request.</summary>
    private RecordingId? _overriddenRecording;

    // ---- Dead-session probe ----
    // Once the hold recording is still listed but its session's process has exited (a lost GameSessionEnded),
    // the recording no longer holds uploads. _checkedAt/_checkedRunning cache the probe's answer so the
    // callers do not hammer the process table.

    private Guid? _deadSession;
    private DateTimeOffset _deadSince;
    private bool _deadSessionLogged;
    private int _checkedPid;
    private DateTimeOffset _checkedAt;
    private bool _checkedRunning;

    // ---- Publish ----

    /// <summary>Last <b>published</b> Held - the edge gate for the event so re-evaluations publish nothing.</summary>
    private bool _publishedHeld;

    /// <summary>When the hold last began or ended - the Duration of the next hold's end log.</summary>
    private DateTimeOffset _publishedAt;

    private bool _noRecordingsLogged;

    public UploadPacer(
        IGameSessionQuery sessions,
        IRecordingOrchestrator recordings,
        IEventBus eventBus,
        IClock clock,
        IOptions<DataSyncOptions> options,
        ILogger<UploadPacer> logger,
        Func<int, bool>? isProcessRunning = null)
        : this(sessions, new Lazy<IRecordingOrchestrator>(() => recordings), eventBus, clock, options, logger, isProcessRunning)
    {
    }

    /// <param name="recordings">The orchestrator; resolved lazily.</param>
    /// <param name="isProcessRunning">Exit probe for a session's process; defaults to the OS's process table. Test seam.</param>
    public UploadPacer(
        IGameSessionQuery sessions,
        Lazy<IRecordingOrchestrator> recordings,
        IEventBus eventBus,
        IClock clock,
        IOptions<DataSyncOptions> options,
        ILogger<UploadPacer> logger,
        Func<int, bool>? isProcessRunning = null)
    {
        _sessions = sessions;
        _recordings = recordings ?? throw new ArgumentNullException(nameof(recordings));
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _isProcessRunning = isProcessRunning ?? IsProcessRunning;

        var dataSync = (options ?? throw new ArgumentNullException(nameof(options))).Value;
        _released = new UploadAllowance(
            Math.Clamp(dataSync.MaxParallelUploadParts, 1, 8),
            UploadHoldReason.None);
        _maxHold = TimeSpan.FromMinutes(Math.Max(1, dataSync.MaxUploadHoldMinutes));

        if (sessions is null)
        {
            _logger.LogWarning("Upload pacing has no game session query - uploads never hold for a match in this host");
        }
    }

    /// <inheritdoc/>
    public UploadAllowance Current
    {
        get
        {
            lock (_gate)
            {
                return ComputeLocked();
            }
        }
    }

    /// <inheritdoc/>
    public void Subscribe()
    {
        _subscriptions.Add(_eventBus.Subscribe<GameSessionStarted>(
            (_, ct) => RefreshAsync(ct)));
        _subscriptions.Add(_eventBus.Subscribe<GameSessionEnded>((_, ct) => RefreshAsync(ct)));
        _subscriptions.Add(_eventBus.Subscribe<GameSessionFailed>(
            (_, ct) => RefreshAsync(ct)));
        _subscriptions.Add(_eventBus.Subscribe<RecordingStartedEvent>((_, ct) => RefreshAsync(ct)));
        _subscriptions.Add(_eventBus.Subscribe<RecordingStoppedEvent>((_, ct) => RefreshAsync(ct)));
        _subscriptions.Add(_eventBus.Subscribe<RecordingFailedEvent>((_, ct) => RefreshAsync(ct)));
    }

    /// <inheritdoc/>
    public async Task RefreshAsync(CancellationToken ct)
    {
        UploadHoldChanged? changed = null;
        lock (_gate)
        {
            var allowance = ComputeLocked();
            // Only a change in Held is published; re-evaluations that reach the same answer return
            // here without logging or publishing, so repeated events stay quiet.
            if (allowance.IsHeld == _publishedHeld) return;

            var now = _clock.UtcNow;
            if (allowance.IsHeld)
            {
                _logger.LogInformation(
                    "Uploads held: a match is recording ({Recording})", _holdingRecording);
            }
            else
            {
                _logger.LogInformation(
                    "Uploads resume after a {Duration:F0} s hold", (now - _publishedAt).TotalSeconds);
            }

            _publishedHeld = allowance.IsHeld;
            _publishedAt = now;
            changed = new UploadHoldChanged(allowance.IsHeld, allowance.HoldReason) { OccurredAt = now };
        }

        try
        {
            // Published outside the lock so subscribers that read Current or call back into the
            // pacer cannot deadlock on _gate. Non-null here because every path that reaches this
            // line assigned it.
            await _eventBus.PublishAsync(changed!, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not publish UploadHoldChanged (held: {Held})", changed!.Held);
        }
    }

    /// <inheritdoc/>
    public async Task<bool> OverrideHoldForCurrentMatchAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            // An override needs a recording that is holding right now; when nothing holds, or the
            // hold already lapsed through override or staleness, it returns false.
            if (!ComputeLocked().IsHeld || _holdingRecording is null) return false;

            _overriddenRecording = _holdingRecording;
            _logger.LogWarning(
                "Uploads run at full speed during the match recording {Recording} at the player's request (Sync Now)",
                _holdingRecording);
        }

        // The refresh publishes the release edge straight away instead of waiting for the next
        // session or recording event.
        await RefreshAsync(ct);
        return true;
    }

    public void Dispose()
    {
        foreach (var subscription in _subscriptions)
        {
            subscription.Dispose();
        }
        _subscriptions.Clear();
    }

    // ---- Decision (the caller holds _gate) ----

    private UploadAllowance ComputeLocked()
    {
        var session = _sessions?.GetCurrent();
        // The orchestrator is resolved only when a live session exists, so a host with no current
        // game never touches the lazy value.
        var recordings = session is null || !GameStillRunningLocked(session) ? null : RecordingsLocked();
        if (recordings is null
            || !recordings.TryGetActiveRecording(new GameSessionId(session!.SessionId), out var activeRecording))
        {
            // Clearing the hold here lets the next recording start a fresh hold clock and drops
            // any override left from the previous match.
            EndHoldLocked();
            return _released;
        }

        var now = _clock.UtcNow;
        // A different active recording restarts the hold: e.g. one recording at 10:00 and the next
        // at 10:40 each get their own full _maxHold window.
        if (_holdingRecording != activeRecording)
        {
            _holdingRecording = activeRecording;
            _holdingSince = now;
            _staleHoldLogged = false;
            // The previous match's override is moot once its recording stopped: a new recording yields as usual.
            _overriddenRecording = null;
        }

        // The override is checked before the ceiling, so an overridden recording never logs as a
        // stale hold.
        if (_overriddenRecording == activeRecording)
        {
            return _released;
        }

        // With MaxUploadHoldMinutes of 0 or less, _maxHold is still 1 minute, because the
        // constructor clamps it up to at least 1.
        if (now - _holdingSince > _maxHold)
        {
            // A hold this long means a missed event; stop honouring the hold rather than stalling uploads forever.
            if (!_staleHoldLogged)
            {
                _staleHoldLogged = true;
                _logger.LogError(
                    "Recording {Recording} has held uploads for {Minutes:F0} minutes, longer than any match " +
                    "runs - treating it as stale and uploading again",
                    activeRecording, (now - _holdingSince).TotalMinutes);
            }
            return _released;
        }

        // Zero parallel parts is the held state; _released carries MaxParallelUploadParts clamped
        // to the range 1..8.
        return new UploadAllowance(0, UploadHoldReason.MatchRecording);
    }

    private IRecordingOrchestrator? RecordingsLocked()
    {
        IRecordingOrchestrator? orchestrator;
        try
        {
            // Lazy caches a thrown exception, so a failing factory fails again on every call; the
            // log flag keeps that to one error.
            orchestrator = _recordings.Value;
        }
        catch (Exception ex)
        {
            if (!_noRecordingsLogged)
            {
                _noRecordingsLogged = true;
                _logger.LogError(ex, "Upload pacing could not get the recording orchestrator - uploads do not hold for matches");
            }
            return null;
        }

        // _noRecordingsLogged is shared with the exception path, so only the first of the two
        // problems is ever logged.
        if (orchestrator is null && !_noRecordingsLogged)
        {
            _noRecordingsLogged = true;
            _logger.LogWarning("Upload pacing has no recording orchestrator - uploads never hold for a match in this host");
        }

        return orchestrator;
    }

    private void EndHoldLocked()
    {
        _holdingRecording = null;
        _overriddenRecording = null;
    }

    /// <summary>
    /// Whether the current session's game process is still running (or has no known process). A session still
    /// listed after its process exited does not hold uploads; once that lasts past <see cref="LostSessionGrace"/>
    /// it is logged as an error.
    /// </summary>
    private bool GameStillRunningLocked(GameSessionInfo session)
    {
        // A session with no known process id cannot be probed, so it counts as running and can
        // still hold uploads.
        if (session.ProcessId <= 0)
        {
            return true;
        }

        var now = _clock.UtcNow;
        // The probe runs again only for a new pid or after 15 s, so a process that exits is
        // noticed up to 15 s late.
        if (_checkedPid != session.ProcessId || now - _checkedAt >= ProcessCheckInterval)
        {
            _checkedPid = session.ProcessId;
            _checkedAt = now;
            _checkedRunning = _isProcessRunning(session.ProcessId);
        }
        if (_checkedRunning)
        {
            return true;
        }

        // A dead session is remembered by id, so its exit is logged once, and the grace timer
        // starts at the first probe that saw it dead.
        if (_deadSession != session.SessionId)
        {
            _deadSession = session.SessionId;
            _deadSince = now;
            _deadSessionLogged = false;
            _logger.LogInformation(
                "Game session {SessionId}'s process {ProcessId} has exited - its recording does not hold uploads while the session ends",
                session.SessionId, session.ProcessId);
        }

        if (!_deadSessionLogged && now - _deadSince >= LostSessionGrace)
        {
            _deadSessionLogged = true;
            _logger.LogError(
                "Game session {SessionId} is still listed {GraceSeconds:F0} s after its process {ProcessId} exited " +
                "(a lost GameSessionEnded) - its recording does not hold uploads",
                session.SessionId, LostSessionGrace.TotalSeconds, session.ProcessId);
        }

        return false;
    }

    /// <summary>
    /// A process id that does not exist throws ArgumentException, and a Process object with no
    /// process behind it throws InvalidOperationException; both count as exited.
    /// </summary>
    private static bool IsProcessRunning(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Access denied on a live process: treat as running.
            return true;
        }
    }
}
