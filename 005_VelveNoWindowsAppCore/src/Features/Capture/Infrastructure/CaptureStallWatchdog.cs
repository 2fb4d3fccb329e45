/*
 * Detects when a capture session stops delivering frames and tries to recover it. A delay loop
 * calls CheckAsync at a fixed interval, and each check reads a snapshot from the target. A new
 * frame timestamp counts as progress. If the game window is in front and no frame arrives for
 * longer than the threshold, the target is told to restart capture, and later checks wait for a
 * fresh frame before a recovery deadline. Too many restarts inside the window, or a restart that
 * does not start, fails the watchdog and the capture. While frames flow, it also warns when the
 * ring's copied count stops moving.
 */
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Events;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using Microsoft.Extensions.Logging;
namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure;

internal sealed class CaptureStallWatchdog
{
    /// <summary>
    /// Monotonic times of restart attempts. Entries older than RestartWindow are pruned before each
    /// new attempt. The newest entry is dropped when a restart ends with the game judged idle, so
    /// idle periods do not push the watchdog toward failure.
    /// </summary>
    private readonly List<TimeSpan> _restarts = [];

    private readonly CaptureStallWatchdogOptions _options;
    private readonly IClock _clock;
    private readonly ICaptureStallTarget _target;
    private readonly ILogger _logger;
    private readonly string _gameName;
    private readonly TimeSpan _threshold;
    private readonly TimeSpan _launchGrace;
    private readonly TimeSpan _launchThreshold;
    private readonly TimeSpan _interval;
    private readonly TimeSpan _tickGapLimit;
    private readonly TimeSpan _startedAt;

    /// <summary>
    /// The previous check's time on both the monotonic and the wall clock, so a long gap seen by
    /// either clock resets the stall clock.
    /// </summary>
    private TimeSpan? _lastTick;
    private DateTimeOffset _lastTickWall;
    private TimeSpan _progressAt;
    private long? _lastFrameSeen;

    /// <summary>
    /// Set between a started restart and the moment it is judged. While it is set, checks only run
    /// JudgeRestart.
    /// </summary>
    private bool _verifying;
    private long? _restartFrame;
    private TimeSpan _verifyUntil;
    private TimeSpan _stallGap;
    private TimeSpan _restartDuration;
    private bool _waitingForGame;

    /// <summary>
    /// Starts at -1 so the first publishing check that sees a count of zero or more records it as
    /// progress.
    /// </summary>
    private long _ringCopiedSeen = -1;
    private TimeSpan _ringProgressAt;
    private bool _notPublishedReported;

    public bool HasFailed { get; private set; }

    public CaptureStallWatchdog(
        CaptureStallWatchdogOptions options,
        IClock clock,
        ICaptureStallTarget target,
        ILogger logger,
        string gameName)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _gameName = gameName;
        // The threshold is at least 1 s, and the launch threshold is never below it. The interval
        // is at most half the threshold. For example, a 10 s threshold with an 8 s interval gives
        // a 5 s interval and a tick gap limit of max(15 s, 3 s) = 15 s.
        _threshold = options.StallThreshold < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : options.StallThreshold;
        _launchGrace = options.LaunchGracePeriod < TimeSpan.Zero ? TimeSpan.Zero : options.LaunchGracePeriod;
        _launchThreshold = options.LaunchStallThreshold > _threshold ? options.LaunchStallThreshold : _threshold;
        _interval = options.CheckInterval <= TimeSpan.Zero ? TimeSpan.FromSeconds(1) : options.CheckInterval;
        if (_interval > _threshold / 2)
        {
            _interval = _threshold / 2;
        }
        _tickGapLimit = TimeSpan.FromTicks(Math.Max(_interval.Ticks * 3, TimeSpan.FromSeconds(3).Ticks));
        _startedAt = Now();
        _progressAt = _startedAt;
        _ringProgressAt = _progressAt;
    }

    private TimeSpan Now() => TimeSpan.FromTicks(_clock.MonotonicTimestamp100ns);

    public async Task RunAsync(CancellationToken ct)
    {
        // Only failure or cancellation ends the loop. Any other exception from a check is logged
        // and the next tick runs as normal.
        while (!HasFailed && !ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_interval, ct).ConfigureAwait(false);
                await CheckAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[capture.watchdog] {Game}: stall check failed", _gameName);
            }
        }
    }

    public async Task CheckAsync(CancellationToken ct)
    {
        if (HasFailed)
        {
            return;
        }

        var now = Now();
        var wall = _clock.UtcNow;
        // Duration() makes a wall clock set backwards count as a gap too. Rebaselining here keeps
        // a sleep from being read as a frame stall.
        if (_lastTick is { } previous && (now - previous > _tickGapLimit || (wall - _lastTickWall).Duration() > _tickGapLimit))
        {
            _logger.LogInformation(
                "[capture.watchdog] {Game}: {Gap:F0} s since the last check (sleep or a stalled process) - the stall clock starts over",
                _gameName, Math.Max((now - previous).TotalSeconds, (wall - _lastTickWall).Duration().TotalSeconds));
            Rebaseline(now);
        }
        _lastTick = now;
        _lastTickWall = wall;

        var snapshot = _target.Snapshot();
        // Time spent not capturing never counts toward a stall.
        if (!snapshot.IsCapturing)
        {
            Rebaseline(now);
            return;
        }

        // A null timestamp, or the same one as last time, is not a new frame.
        var arrived = snapshot.LastFrameQpc is { } qpc && qpc != _lastFrameSeen;
        if (arrived)
        {
            _lastFrameSeen = snapshot.LastFrameQpc;
        }

        if (_verifying)
        {
            JudgeRestart(now, snapshot);
            return;
        }

        if (arrived)
        {
            _progressAt = now;
            if (_waitingForGame)
            {
                _waitingForGame = false;
                _logger.LogInformation("[capture.watchdog] {Game}: frames are back", _gameName);
            }
            CheckPublishing(now, snapshot);
            return;
        }

        // A window that is not in front may legitimately stop presenting. The gap resets and any
        // wait for the game is cleared.
        if (_target.WindowActivity() != CaptureWindowActivity.Foreground)
        {
            _progressAt = now;
            _waitingForGame = false;
            return;
        }

        // After an idle verdict, no new restart happens until a frame arrives.
        if (_waitingForGame || now - _progressAt < ThresholdFor(_progressAt))
        {
            return;
        }

        await RestartAsync(now, now - _progressAt, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Gaps that begin within the launch grace period use the longer launch threshold. For example,
    /// with 60 s grace, a 30 s launch threshold and a 10 s threshold, progress 20 s after start
    /// needs 30 s of silence before a restart.
    /// </summary>
    private TimeSpan ThresholdFor(TimeSpan gapStart)
        => gapStart - _startedAt < _launchGrace ? _launchThreshold : _threshold;

    private void Rebaseline(TimeSpan now)
    {
        _progressAt = now;
        _ringProgressAt = now;
        if (_verifying)
        {
            // Moving the verification deadline keeps a sleep during verification from ending it
            // early.
            _verifyUntil = now + _options.RecoveryCheck;
        }
    }

    private async Task RestartAsync(TimeSpan now, TimeSpan gap, CancellationToken ct)
    {
        // Max is at least 1. With Max 3 and three restarts still inside the window, the fourth
        // stall fails with attempt 4 instead of restarting.
        _restarts.RemoveAll(at => now - at > _options.RestartWindow);
        var attempt = _restarts.Count + 1;
        if (_restarts.Count >= Math.Max(1, _options.MaxRestartsPerWindow))
        {
            var detail = $"frames stopped {attempt} times in {_options.RestartWindow.TotalMinutes:F0} min; restarting capture did not hold";
            _logger.LogError(
                "[capture.watchdog] {Game}: no frame for {Gap:F1} s again - {Detail}. Failing the capture so the session restarts",
                _gameName, gap.TotalSeconds, detail);
            Fail(CaptureTelemetryKind.StallFailed, gap, attempt, null, detail);
            return;
        }

        _logger.LogWarning(
            "[capture.watchdog] {Game}: no frame for {Gap:F1} s while the game is in front - restarting capture ({Attempt}/{Max} in {Window:F0} min)",
            _gameName, gap.TotalSeconds, attempt, _options.MaxRestartsPerWindow, _options.RestartWindow.TotalMinutes);
        _target.Report(_target.Describe(CaptureTelemetryKind.Stalled, _clock.UtcNow) with
        {
            FrameGap = gap,
            RestartAttempt = attempt,
        });
        // Recorded before the await, so the attempt counts even if the restart is cancelled.
        _restarts.Add(now);

        CaptureRestartResult result;
        try
        {
            result = await _target.RestartAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // On cancellation, no verification state is set up.
            return;
        }
        catch (Exception ex)
        {
            // Other exceptions become a failed result and are judged like any other result below.
            result = CaptureRestartResult.Failed(ex.Message);
        }

        var doneAt = Now();
        var took = doneAt - now;
        // Moving the last tick past the restart keeps its duration from being read as a sleep gap
        // on the next check.
        _lastTick = doneAt;
        _lastTickWall = _clock.UtcNow;

        // If the source stopped, there is nothing to verify or fail.
        if (result.SourceStopped)
        {
            return;
        }

        if (!result.Started)
        {
            var reason = $"the restarted capture delivered no frame ({result.Error ?? "no reason given"})";
            _logger.LogError(
                "[capture.watchdog] {Game}: {Detail} after {Took:F1} s. Failing the capture so the session restarts",
                _gameName, reason, took.TotalSeconds);
            Fail(CaptureTelemetryKind.StallFailed, gap, attempt, took, reason);
            return;
        }

        _verifying = true;
        // The baseline is the timestamp right after the restart. Only a later, different timestamp
        // proves that frames are flowing again.
        _restartFrame = _target.Snapshot().LastFrameQpc;
        _lastFrameSeen = _restartFrame;
        _verifyUntil = doneAt + _options.RecoveryCheck;
        _stallGap = gap;
        _restartDuration = took;
        _progressAt = doneAt;
    }

    private void JudgeRestart(TimeSpan now, CaptureStallSnapshot snapshot)
    {
        // A new timestamp means the restart worked. The restart entry stays in the list and still
        // counts toward the window limit.
        if (snapshot.LastFrameQpc is { } qpc && qpc != _restartFrame)
        {
            _verifying = false;
            _progressAt = now;
            _logger.LogInformation(
                "[capture.watchdog] {Game}: capture restarted after {Gap:F1} s without frames - frames are flowing again",
                _gameName, _stallGap.TotalSeconds);
            _target.Report(_target.Describe(CaptureTelemetryKind.StallRecovered, _clock.UtcNow) with
            {
                FrameGap = _stallGap,
                RestartAttempt = _restarts.Count,
                RestartDuration = _restartDuration,
            });
            return;
        }

        // No verdict until the deadline passes.
        if (now < _verifyUntil)
        {
            return;
        }

        // The restart produced no new frame, so the game itself is treated as not presenting. The
        // attempt is withdrawn and further restarts wait for a frame.
        _verifying = false;
        if (_restarts.Count > 0)
        {
            _restarts.RemoveAt(_restarts.Count - 1);
        }
        _waitingForGame = true;
        _progressAt = now;
        _logger.LogInformation(
            "[capture.watchdog] {Game}: the restarted capture got the window's current image and nothing since - the game is not presenting; waiting for it",
            _gameName);
        _target.Report(_target.Describe(CaptureTelemetryKind.StallWindowIdle, _clock.UtcNow) with
        {
            FrameGap = _stallGap,
            RestartDuration = _restartDuration,
        });
    }

    private void CheckPublishing(TimeSpan now, CaptureStallSnapshot snapshot)
    {
        // Any change in the copied count counts as progress and re-arms the report.
        if (snapshot.RingFramesCopied != _ringCopiedSeen)
        {
            _ringCopiedSeen = snapshot.RingFramesCopied;
            _ringProgressAt = now;
            _notPublishedReported = false;
            return;
        }

        // Reported at most once per stretch without ring progress.
        if (_notPublishedReported || now - _ringProgressAt < _threshold)
        {
            return;
        }

        _notPublishedReported = true;
        _logger.LogWarning(
            "[capture.watchdog] {Game}: frames arrive but none reached the frame bus for {Gap:F1} s ({NoSlot} dropped for no free ring slot, {Size} for a size mismatch) - a consumer is holding its frames",
            _gameName, (now - _ringProgressAt).TotalSeconds, snapshot.RingDroppedNoFreeSlot, snapshot.RingDroppedSizeMismatch);
        _target.Report(_target.Describe(CaptureTelemetryKind.FramesNotPublished, _clock.UtcNow) with
        {
            FrameGap = now - _ringProgressAt,
        });
    }

    private void Fail(CaptureTelemetryKind kind, TimeSpan gap, int attempt, TimeSpan? took, string detail)
    {
        // Set first, so RunAsync exits and later checks return at once.
        HasFailed = true;
        _target.Report(_target.Describe(kind, _clock.UtcNow) with
        {
            FrameGap = gap,
            RestartAttempt = attempt,
            RestartDuration = took,
            Detail = detail,
        });
        _target.FailCapture($"No frames from {_gameName} for {gap.TotalSeconds:F0} s while it was in front: {detail}");
    }
}
