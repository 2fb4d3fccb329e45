namespace VelveNo.WindowsApp.Core.Features.InputCapture.Infrastructure;

/// <summary>
/// Decides which poll rows of a pad trace are actually written.  A row that differs
/// from the last written one is always written, as is a forced row.  While nothing
/// changes, one row is written per keep-alive window; the rows in between are held
/// back, and the latest of them can still be flushed by <see cref="Close"/>.
/// All methods assume a single caller at a time.
/// </summary>
public sealed class PadRowFilter
{
    private readonly long _keepAliveTicks;

    private PadSample? _lastWritten;
    private long _lastWrittenTicks;

    private (PadSample Sample, long Ticks, long Poll)? _heldBack;

    public PadRowFilter(long ticksPerSecond)
    {
        // A zero or negative rate would make every unchanged row pass; one second of TimeSpan
        // ticks is used instead.
        _keepAliveTicks = ticksPerSecond > 0 ? ticksPerSecond : TimeSpan.TicksPerSecond;
    }

    /// <summary>True while no row has been written yet, so the next row starts the stream.</summary>
    public bool StartsStream => _lastWritten is null;

    /// <summary>
    /// Applies one poll row, in poll order.  Returns true when the row should be
    /// written.  <paramref name="ticks"/> is the row's timestamp and
    /// <paramref name="poll"/> its poll number.
    /// <para>
    /// <paramref name="force"/> writes the row unconditionally and makes it the
    /// reference point for the rows that follow.
    /// </para>
    /// </summary>
    public bool Next(PadSample sample, long ticks, long poll, bool force = false)
    {
        // Only an unchanged row inside the window is held back; a changed row, a forced row, the
        // first row, or one at least a full window after the last write falls through and is
        // written.
        if (!force
            && _lastWritten is { } last
            && last == sample
            && ticks - _lastWrittenTicks < _keepAliveTicks)
        {
            // Each held-back row replaces the previous one, so Close can flush only the latest.
            _heldBack = (sample, ticks, poll);
            return false;
        }

        _lastWritten = sample;
        _lastWrittenTicks = ticks;
        // A written row supersedes any held-back row, which must not be flushed after it.
        _heldBack = null;
        return true;
    }

    /// <summary>
    /// Forgets the stream: the next row starts a new window and a new stream.
    /// </summary>
    public void Reset()
    {
        // _lastWrittenTicks is left as is; with _lastWritten null the next row is written
        // regardless.
        _lastWritten = null;
        _heldBack = null;
    }

    /// <summary>
    /// Ends the window.  The held-back row, if any, is returned so the caller can still
    /// write it, and becomes the last written row.
    /// </summary>
    public (PadSample Sample, long Ticks, long Poll)? Close()
    {
        (PadSample Sample, long Ticks, long Poll)? pending = _heldBack;
        _heldBack = null;

        if (pending is { } keepAlive)
        {
            // The flushed row becomes the reference, so the keep-alive window restarts at its
            // timestamp.
            _lastWritten = keepAlive.Sample;
            _lastWrittenTicks = keepAlive.Ticks;
        }

        return pending;
    }
}
