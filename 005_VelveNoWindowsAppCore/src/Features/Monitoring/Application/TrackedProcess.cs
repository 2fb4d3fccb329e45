namespace VelveNo.WindowsApp.Core.Features.Monitoring.Application;

using VelveNo.Models;
using VelveNo.WindowsApp.Core.Features.GameSession.Application;
using VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;

public sealed record TrackedProcess
{
    /// <summary>
    /// Ceiling for the backoff used while a game keeps failing to start (see <see cref="ShouldRetrySession"/>).
    /// </summary>
    public static readonly TimeSpan MaxSessionRetryDelay = TimeSpan.FromSeconds(60);

    private readonly CancellationTokenSource _lifetimeCts = new();

    public required GameDefinition Definition { get; init; }

    public int ProcessId { get; init; }

    public IntPtr? Hwnd { get; init; }

    public IntPtr? PreviousHwnd { get; init; }

    public GameSessionHandle? Handle { get; init; }

    public DateTimeOffset FirstSeen { get; init; }

    public DateTimeOffset? LastBindAttempt { get; init; }

    public int BindAttempts { get; init; }

    public string? LastBindFailureReason { get; init; }

    public WindowLossReason? LastWindowLossReason { get; init; }

    public bool IsStartingSession { get; init; }

    public DateTimeOffset? LastSessionAttempt { get; init; }

    public int SessionAttempts { get; init; }

    public string? LastSessionFailureReason { get; init; }

    public DateTimeOffset? SessionStartedAt { get; init; }

    public int CaptureFailureStreak { get; init; }

    /// <summary>
    /// ProcessId of the yielding process this one waits on after losing a session capture.
    /// Null means free to start a session.
    /// </summary>
    public int? WaitingForMatchOf { get; init; }

    /// <summary>
    /// The token comes from the shared source, so it is cancelled for every copy of this record
    /// when CancelAndDispose runs.
    /// </summary>
    public CancellationToken LifetimeToken => _lifetimeCts.Token;

    public bool IsInBindingWindow(TimeSpan bindingWindow)
    {
        // Binding is attempted only until a handle exists and only within the window measured from
        // FirstSeen. After that ShouldRetryBinding always returns false.
        return Handle is null && DateTimeOffset.UtcNow - FirstSeen < bindingWindow;
    }

    public bool ShouldRetryBinding(TimeSpan bindingWindow, TimeSpan retryCooldown)
    {
        if (!IsInBindingWindow(bindingWindow))
        {
            return false;
        }
        if (LastBindAttempt is null)
        {
            return true;
        }

        return DateTimeOffset.UtcNow - LastBindAttempt.Value >= retryCooldown;
    }

    public bool ShouldRetrySession(
        TimeSpan initialCooldown,
        TimeSpan? maxCooldown = null)
    {
        // A retry needs a window, no live handle and no start already running. Without the
        // IsStartingSession check, two starts could race for the same window.
        if (Hwnd is null || Handle is not null || IsStartingSession)
        {
            return false;
        }
        if (LastSessionAttempt is null)
        {
            return true;
        }

        // SessionAttempts counts failures, so the first failure waits the initial cooldown. With a
        // 5 s initial cooldown and the 60 s default cap: 5, 10, 20, 40, then 60 s from the fifth
        // failure on.
        var delay = SessionRetryDelay(SessionAttempts, initialCooldown, maxCooldown ?? MaxSessionRetryDelay);

        return DateTimeOffset.UtcNow - LastSessionAttempt.Value >= delay;
    }

    /// <summary>
    /// Retry backoff: starts at the initial cooldown and doubles for each failed
    /// attempt, so a game that keeps failing to start gets one window grab every
    /// ~cap seconds instead of one every few seconds for its whole lifetime. The
    /// exponent is clamped so the double cannot overflow.
    /// </summary>
    public static TimeSpan SessionRetryDelay(int failedAttempts, TimeSpan initial, TimeSpan max)
    {
        // Zero or fewer failures means no wait, so a first attempt is never delayed.
        if (failedAttempts <= 0)
        {
            return TimeSpan.Zero;
        }

        // The exponent stops at 30, so 2^30 times the initial ticks stays finite as a double. Min
        // against max keeps the cast to long in range.
        var factor = Math.Pow(2, Math.Min(failedAttempts - 1, 30));

        return TimeSpan.FromTicks((long)Math.Min(initial.Ticks * factor, max.Ticks));
    }

    public TrackedProcess WithBindingAttempt(string? failureReason = null)
    {
        return this with
        {
            LastBindAttempt = DateTimeOffset.UtcNow,
            BindAttempts = BindAttempts + 1,
            LastBindFailureReason = failureReason
        };
    }

    public TrackedProcess WithWindow(IntPtr hwnd, GameSessionHandle? handle = null)
    {
        return this with
        {
            PreviousHwnd = Hwnd,
            Hwnd = hwnd,
            Handle = handle ?? Handle,
            LastBindFailureReason = null
        };
    }

    public TrackedProcess WithWindowLost(WindowLossReason reason)
    {
        return this with
        {
            PreviousHwnd = Hwnd,
            Hwnd = null,
            LastWindowLossReason = reason
        };
    }

    public TrackedProcess WithHandle(GameSessionHandle handle)
    {
        // A started session clears all retry state and any wait on a yielding process, so the next
        // failure backs off from the initial cooldown again.
        return this with
        {
            Handle = handle,
            IsStartingSession = false,
            SessionAttempts = 0,
            LastSessionAttempt = null,
            LastSessionFailureReason = null,
            SessionStartedAt = DateTimeOffset.UtcNow,
            WaitingForMatchOf = null
        };
    }

    public TrackedProcess WithWaitingForMatchOf(int? yieldingProcessId)
    {
        return this with { WaitingForMatchOf = yieldingProcessId };
    }

    public TrackedProcess WithSessionEnded(string reason)
    {
        var now = DateTimeOffset.UtcNow;
        // A long capture means the game is stable, not failing: it finished.
        // A short capture means it never produced frames, and counts as a failure.
        var longSession = SessionStartedAt is { } started && now - started >= MaxSessionRetryDelay;
        // The streak only grows across short captures, so a game cycling between
        // winning/losing windows and failing instantly backs off too instead of
        // being recaptured on every rebind at the flat initial cooldown forever.
        var failureStreak = longSession ? 1 : CaptureFailureStreak + 1;

        return this with
        {
            Handle = null,
            IsStartingSession = false,
            SessionStartedAt = null,
            CaptureFailureStreak = failureStreak,
            SessionAttempts = failureStreak,
            LastSessionAttempt = now,
            LastSessionFailureReason = reason
        };
    }

    public TrackedProcess WithSessionStarting()
    {
        return this with { IsStartingSession = true };
    }

    public TrackedProcess WithSessionStartFailed(string? reason = null)
    {
        return this with
        {
            IsStartingSession = false,
            LastSessionAttempt = DateTimeOffset.UtcNow,
            SessionAttempts = SessionAttempts + 1,
            LastSessionFailureReason = reason
        };
    }

    public void CancelAndDispose()
    {
        // Cancel can throw, for example from a registered callback or when already disposed. That
        // is swallowed so Dispose in finally always runs. The record has no way to recreate the
        // token source, and any `with` copy shares the same source, so call this once per tracked
        // process.
        try
        {
            if (!_lifetimeCts.IsCancellationRequested)
            {
                _lifetimeCts.Cancel();
            }
        }
        catch
        {
        }
        finally
        {
            _lifetimeCts.Dispose();
        }
    }

    public static TrackedProcess CreateNew(GameDefinition definition, int processId)
    {
        return new TrackedProcess
        {
            Definition = definition,
            ProcessId = processId,
            FirstSeen = DateTimeOffset.UtcNow
        };
    }
}
