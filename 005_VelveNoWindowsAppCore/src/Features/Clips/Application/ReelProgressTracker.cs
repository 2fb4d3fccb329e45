using System;

namespace VelveNo.WindowsApp.Core.Features.Clips.Application;

/// <summary>
/// Tracks the create-reel worker's current stage and fraction so a progress bar can be shown.
/// Only a single task is tracked at a time.
/// </summary>
public sealed class ReelProgressTracker
{
    public const string Preparing = "preparing";
    public const string Rendering = "rendering";
    public const string Branding = "branding";
    public const string Finishing = "finishing";

    public sealed record Snapshot(string AccountId, string Stage, double Fraction, DateTime StartedUtc);

    private readonly object _lock = new();
    private Snapshot? _current;

    /// <summary>
    /// Snapshot is an immutable record, so a reader can use it outside the lock.
    /// </summary>
    public Snapshot? Current { get { lock (_lock) return _current; } }

    public void Start(string accountId)
    {
        lock (_lock) _current = new Snapshot(accountId, Preparing, 0d, DateTime.UtcNow);
    }

    /// <summary>Reports progress within the current stage. Fractions never move backwards.</summary>
    public void Report(string stage, double fraction)
    {
        lock (_lock)
        {
            // Reports arriving before Start or after Finish are dropped.
            if (_current is null) return;
            // Fraction is clamped to 0..1 and never lowered, even when the stage name changes, so
            // a later stage reporting a smaller value leaves the bar where it was.
            _current = _current with { Stage = stage, Fraction = Math.Max(_current.Fraction, Math.Clamp(fraction, 0d, 1d)) };
        }
    }

    public void Finish()
    {
        lock (_lock) _current = null;
    }

    /// <summary>
    /// Callback for one encoding pass, mapping elapsed output time onto <paramref name="from"/>..<paramref name="to"/> of
    /// the overall task. The start of the stage is reported as soon as the callback is created.
    /// </summary>
    public Action<TimeSpan> Pass(string stage, double from, double to, int durationMs)
    {
        Report(stage, from);
        // Scales elapsed time into from..to of the whole task, e.g. from 0.2, to 0.8, 30000 ms
        // duration, 15000 ms elapsed gives 0.5. Math.Max(1, ...) keeps a zero duration from
        // dividing by zero.
        return time => Report(stage, from + ((to - from) * Math.Clamp(time.TotalMilliseconds / Math.Max(1, durationMs), 0d, 1d)));
    }
}
