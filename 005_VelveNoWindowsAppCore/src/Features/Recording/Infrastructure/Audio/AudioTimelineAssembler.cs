using System;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// Discontinuity-aware assembler that converts timestamped WASAPI packets into a
/// linear, append-only buffer with sample-indexed silence injection for gaps.
/// </summary>
/// <remarks>
/// This lets us keep a continuous, flush-safe audio stream even if the device stalls/resets,
/// while preserving the clock-independent timestamps from the capture path.
/// </remarks>
internal sealed class AudioTimelineAssembler
{
    private readonly int _sampleRate;
    private readonly int _blockAlign;
    private readonly long _qpcFrequency;
    private readonly long _liveFillHoldbackQpc;
    private int _pendingLen;
    private double _slewCredit;

    public AudioTimelineAssembler(int sampleRate, int blockAlign, long qpcFrequency, TimeSpan liveFillHoldback)
    {
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (blockAlign <= 0) throw new ArgumentOutOfRangeException(nameof(blockAlign));
        if (qpcFrequency <= 0) throw new ArgumentOutOfRangeException(nameof(qpcFrequency));
        if (liveFillHoldback < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(liveFillHoldback));

        _sampleRate = sampleRate;
        _blockAlign = blockAlign;
        _qpcFrequency = qpcFrequency;
        // TimeSpan ticks are 100 ns, so holdback QPC = ticks * freq / 10^7; Int128 keeps the
        // product from overflowing before the divide. Example: 50 ms at 10 MHz QPC gives 500,000 *
        // 10,000,000 / 10,000,000 = 500,000 counts.
        _liveFillHoldbackQpc =
            (long)((Int128)liveFillHoldback.Ticks * qpcFrequency / TimeSpan.TicksPerSecond);

        // 2 ms at the given rate, e.g. 96 frames at 48 kHz; residuals at or below this are tracked
        // by slewing rather than treated as a gap.
        GapThresholdFrames = sampleRate / 500;
        OverlapThresholdFrames = sampleRate / 500;
        // 0.5 ms, e.g. 24 frames at 48 kHz; slewing stops this far from the target, so the output
        // never chases timestamp jitter.
        DeadbandFrames = sampleRate / 2_000;
    }

    // Max slew magnitude as a fraction of audio rate. 1 ms per second is inaudible as
    // speed wobble yet fixes a 300 ms argued offset within ~10 min; device-rate differences
    // within WASAPI's 1/10,000 spec are an order of magnitude inside this ceiling.
    public const double MaxSlewRatio = 0.001;

    /// <summary>
    /// Grows by doubling in EnsureCapacity and is never shrunk; ClearPending only resets the
    /// length.
    /// </summary>
    private byte[] _pending = new byte[1 << 14];

    /// <summary>Frame threshold above which an inter-packet delta is treated as a real gap.</summary>
    public int GapThresholdFrames { get; }

    /// <summary>Frame threshold below which a negative delta is treated as a real overlap.</summary>
    public int OverlapThresholdFrames { get; }

    /// <summary>Residual sample error below which no slewing happens (absorbs QPC quantization).</summary>
    public int DeadbandFrames { get; }

    /// <summary>
    /// Invariant QPC that corresponds to sample index 0, captured on the first audible packet.
    /// </summary>
    public long? AnchorQpc { get; private set; }

    /// <summary>
    /// Total frames appended so far — the next sample index to be written.
    /// Valid only after the first packet has been placed.
    /// </summary>
    public long FramesWritten { get; private set; }

    /// <summary>Number of hardware packets the placement path has processed.</summary>
    public long PacketsPlaced { get; private set; }

    /// <summary>Frames of injected silence to span genuine capture gaps.</summary>
    public long GapSilenceFrames { get; private set; }

    /// <summary>Number of detected genuine capture gaps.</summary>
    public long GapEvents { get; private set; }

    /// <summary>Frames of injected silence emitted to keep an in-progress consumer unblocked.</summary>
    public long LiveFillFrames { get; private set; }

    /// <summary>Frames discarded during catch-up overlaps.</summary>
    public long OverlapDroppedFrames { get; private set; }

    /// <summary>Number of detected catch-up overlaps.</summary>
    public long OverlapEvents { get; private set; }

    /// <summary>Frames re-emitted by proportional slewing (residual was positive).</summary>
    public long SlewRepeatedFrames { get; private set; }

    /// <summary>Frames dropped by proportional slewing (residual was negative).</summary>
    public long SlewDroppedFrames { get; private set; }

    /// <summary>Explicit device discontinuities observed (any delta, gap or not).</summary>
    public long DiscontinuityResyncs { get; private set; }

    /// <summary>Packets marked with TimestampError and therefore placed by sequence only.</summary>
    public long TimestampErrorPackets { get; private set; }

    /// <summary>Frames of tail padding added by Finish to reach the stop boundary.</summary>
    public long TailPadFrames { get; private set; }

    /// <summary>Largest absolute sample residual observed (before any slewing decision).</summary>
    public long MaxAbsResidualFrames { get; private set; }

    /// <summary>Pending (not yet consumed) bytes regardless of QPC placement.</summary>
    public ReadOnlyMemory<byte> Pending => _pending.AsMemory(0, _pendingLen);

    /// <summary>
    /// Only the byte count resets; FramesWritten keeps counting, so sample indices stay continuous
    /// across consumer drains.
    /// </summary>
    public void ClearPending() => _pendingLen = 0;

    /// <summary>Sample index whose instant is qpc.</summary>
    public long IndexOf(long qpc)
    {
        if (AnchorQpc is not { } anchor) throw new InvalidOperationException("No anchor yet");
        // Int128 keeps (qpc - anchor) * rate from overflowing on long sessions.
        var dq = (Int128)(qpc - anchor) * _sampleRate;
        var half = (Int128)_qpcFrequency / 2;
        // Rounds half away from zero, symmetric for qpc before the anchor. Example: anchor 0, 10
        // MHz QPC, 48 kHz, qpc 1,000,000 gives 4,800.
        return (long)(dq >= 0 ? (dq + half) / _qpcFrequency : -((-dq + half) / _qpcFrequency));
    }

    /// <summary>
    /// Queue one packet into the pending timeline.
    /// <paramref name="discontinuity"/> forces resync/gap handling for streams that markers
    /// cannot be trusted — microphones RESET the discontinuity bit on every hardware-pipe
    /// restart, so marker-driven gaps would freeze the mic policy permanently.
    /// </summary>
    public void Place(ReadOnlySpan<byte> data, long qpc, bool timestampError, bool discontinuity)
    {
        var frames = data.Length / _blockAlign;
        if (frames <= 0) return;
        // Trailing bytes short of a whole frame are dropped, so the buffer and FramesWritten stay
        // frame-aligned.
        data = data[..(frames * _blockAlign)];
        PacketsPlaced++;

        if (timestampError)
        {
            // The curated device returned a state Windows documents as unreliable — on live
            // hardware a culled session produced a monotonic sample-rate-mismatch ramp
            // (now-now+4.5s across 3197 TS errors). Append by sequence instead of placing by
            // time, so a bad stamp can never write a gap. The anchor stays where it was.
            TimestampErrorPackets++;
            Append(data);
            return;
        }

        if (AnchorQpc is null)
        {
            // Back-dates the anchor by frames already written (sequence-placed or live-filled), so
            // this packet lands exactly at index FramesWritten with residual zero.
            AnchorQpc = qpc - (long)((Int128)FramesWritten * _qpcFrequency / _sampleRate);
            Append(data);
            return;
        }

        var expected = IndexOf(qpc);
        var residual = expected - FramesWritten;
        var magnitude = Math.Abs(residual);

        // STRUCTURAL gaps segment the stream and are NEVER slewed: a test run showed that
        // stretching one of these (the cull stop exchange) flings the mic timing ~7 s into
        // orbit. A flagged discontinuity gets full injection first. TimestampErrorPackets are
        // excluded by the early return — a run degenerated from placing exactly
        // those against a wild clock.
        if (discontinuity && residual != 0) DiscontinuityResyncs++;

        // A flagged discontinuity injects silence for any positive residual, even below the gap
        // threshold.
        if (residual > GapThresholdFrames || (discontinuity && residual > 0))
        {
            GapEvents++;
            GapSilenceFrames += residual;
            AppendSilence(residual);
            Append(data);
            return;
        }
        if (residual < -OverlapThresholdFrames || (discontinuity && residual < 0))
        {
            OverlapEvents++;
            // Dropping is capped at this packet; an overlap larger than one packet is consumed
            // over several packets, each hitting this branch until the residual shrinks.
            var dropFrames = (int)Math.Min(-residual, frames);
            OverlapDroppedFrames += dropFrames;
            // When the whole packet overlaps, nothing is appended and FramesWritten is unchanged.
            if (dropFrames < frames) Append(data[(dropFrames * _blockAlign)..]);
            return;
        }

        // CONTINUOUS tracking: proportional slewing. The old hard quantum (drift >= 1 frame)
        // looked exact in writing but rendered as a stepped sawtooth, because the mic's
        // actual capture rate differs from the assumed 48 kHz by enough to cross ~5-6 times
        // per second.
        if (magnitude > MaxAbsResidualFrames) MaxAbsResidualFrames = magnitude;
        // Credit accrues at 0.001 per input frame and is capped at 4, so one packet can never slew
        // more than 4 frames. Example: a 480-frame packet adds 0.48 frames of credit.
        _slewCredit = Math.Min(_slewCredit + frames * MaxSlewRatio, 4.0);
        // Slewing is limited to the excess beyond the deadband and to frames - 1, so at least one
        // real frame of each packet survives.
        var slewFrames = magnitude > DeadbandFrames
            ? (int)Math.Min(Math.Min(Math.Floor(_slewCredit), magnitude - DeadbandFrames), frames - 1)
            : 0;
        if (slewFrames <= 0)
        {
            Append(data);
            return;
        }
        // Only whole frames are spent; the fractional remainder carries to the next packet.
        _slewCredit -= slewFrames;

        if (residual > 0)
        {
            // Behind: lengthen by re-emitting the packet tail, compressed in time.
            Append(data);
            // Repeating the last frame keeps the added samples continuous with the packet end
            // instead of inserting a step to silence.
            var tail = data[^_blockAlign..];
            for (var i = 0; i < slewFrames; i++) Append(tail);
            SlewRepeatedFrames += slewFrames;
        }
        else
        {
            // Ahead: shorten by dropping the packet tail.
            Append(data[..((frames - slewFrames) * _blockAlign)]);
            SlewDroppedFrames += slewFrames;
        }
    }

    public bool EnsureAnchor(long qpc)
    {
        // Returns true only when this call set the anchor; an anchor already set by Place is kept
        // as is.
        if (AnchorQpc is not null) return false;
        // Same back-dating as in Place: the current FramesWritten maps to this qpc.
        AnchorQpc = qpc - (long)((Int128)FramesWritten * _qpcFrequency / _sampleRate);
        return true;
    }

    /// <summary>
    /// Fill in genuine silence up to the current time, so an in-progress consumer
    /// isn't starved while the hardware is quiet. Backdated by the hold-back so
    /// the fill never collides with a placement that is still in flight.
    /// </summary>
    public long AdvanceTo(long nowQpc)
    {
        if (AnchorQpc is null) return 0;
        // Only the holdback-backdated instant is filled, so a packet arriving slightly late still
        // lands after the fill, not as an overlap.
        var target = IndexOf(nowQpc - _liveFillHoldbackQpc);
        var fill = target - FramesWritten;
        // Negative or zero fill means the timeline is already at or ahead of the target; nothing
        // is trimmed.
        if (fill <= 0) return 0;

        LiveFillFrames += fill;
        AppendSilence(fill);
        return fill;
    }

    public long Finish(long stopQpc)
    {
        if (AnchorQpc is null) return 0;
        // Pads only forward; if the timeline already runs past stopQpc, no data is removed.
        var pad = IndexOf(stopQpc) - FramesWritten;
        if (pad <= 0) return 0;

        TailPadFrames += pad;
        AppendSilence(pad);
        return pad;
    }

    private void Append(ReadOnlySpan<byte> bytes)
    {
        EnsureCapacity(bytes.Length);
        bytes.CopyTo(_pending.AsSpan(_pendingLen));
        _pendingLen += bytes.Length;
        // Callers pass whole-frame spans, so the division is exact.
        FramesWritten += bytes.Length / _blockAlign;
    }

    private void AppendSilence(long frames)
    {
        if (frames <= 0) return;
        // checked throws OverflowException rather than wrapping if a huge gap exceeds the int byte
        // range.
        var bytes = checked((int)(frames * _blockAlign));
        EnsureCapacity(bytes);
        _pending.AsSpan(_pendingLen, bytes).Clear();
        _pendingLen += bytes;
        FramesWritten += frames;
    }

    private void EnsureCapacity(int extra)
    {
        if (_pending.Length - _pendingLen >= extra) return;
        // Doubling keeps appends amortized constant time; the max covers a single append larger
        // than the current buffer.
        Array.Resize(ref _pending, Math.Max(_pending.Length * 2, _pendingLen + extra));
    }
}
