/*
 * Packets device audio into 48 kHz output and stamps each output slice with a QPC time. Push keeps
 * whole device frames only and hands them to the packetizer. Each run of accepted frames is
 * recorded as a segment holding its input start, QPC time and flags, and then packets are pumped.
 * Emit cuts each packet, at 4 bytes per output frame, where segments meet on the output grid, and
 * gives each slice a QPC time interpolated from its segment's start. _sink is set only while Push
 * pumps or Flush runs, so Emit relies on being called from inside those two.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>Converts device audio into 48 kHz packets and stamps each slice with a QPC time
/// interpolated from the device block it came from.</summary>
internal sealed class TimedDeviceAudioConverter {
    private readonly DeviceAudioPacketizer _packetizer;
    private readonly int _deviceRate;
    private readonly int _deviceBlockAlign;
    private readonly long _qpcFrequency;
    private readonly AudioPacketSink _emit;
    /// <summary>
    /// Segments are in input order and cover contiguous input frame ranges, because each new
    /// InputStart is the running _inputFrames.
    /// </summary>
    private readonly List<Segment> _segments = new();
    private long _inputFrames;
    private long _outputFrames;
    private TimedPcmSink? _sink;
    private const long OutRate = 48_000;

    private struct Segment {
        public long InputStart;
        public long Frames;
        public long Qpc;
        public bool TimestampError;
        public bool Discontinuity;
    }

    public TimedDeviceAudioConverter(WaveFormat deviceFormat, int leftIndex, int rightIndex, float volume, long qpcFrequency) {
        if (qpcFrequency <= 0) { throw new ArgumentOutOfRangeException(nameof(qpcFrequency)); }
        _packetizer = new DeviceAudioPacketizer(deviceFormat, leftIndex, rightIndex, volume);
        _deviceRate = deviceFormat.SampleRate;
        _deviceBlockAlign = deviceFormat.BlockAlign;
        _qpcFrequency = qpcFrequency;
        _emit = Emit;
    }

    public long InputFrames => _inputFrames;
    public long OutputFrames => _outputFrames;
    public long OverflowBytes { get; private set; }

    public void Push(ReadOnlySpan<byte> deviceBytes, long qpc, bool timestampError, bool discontinuity, TimedPcmSink sink) {
        // A trailing partial frame is dropped, so only whole frames are copied and counted.
        var frames = deviceBytes.Length / _deviceBlockAlign;
        if (frames <= 0) { return; }
        var bytes = frames * _deviceBlockAlign;
        var buf = ArrayPool<byte>.Shared.Rent(bytes);
        try {
            deviceBytes[..bytes].CopyTo(buf);
            var before = _packetizer.BufferedBytes;
            _packetizer.AddSamples(buf, 0, bytes);
            // The packetizer may refuse part of the input, so the accepted frame count comes from
            // how much its buffer grew, and the rest is added to OverflowBytes.
            var accepted = (_packetizer.BufferedBytes - before) / _deviceBlockAlign;
            if (accepted < frames) { OverflowBytes += (long)(frames - accepted) * _deviceBlockAlign; }
            // When nothing was accepted, no segment is added and no pumping happens; the finally
            // block still returns the rented buffer.
            if (accepted <= 0) { return; }
            _segments.Add(new Segment { InputStart = _inputFrames, Frames = accepted, Qpc = qpc, TimestampError = timestampError, Discontinuity = discontinuity });
            _inputFrames += accepted;
        } finally {
            ArrayPool<byte>.Shared.Return(buf);
        }
        _sink = sink;
        try {
            // Keeps pumping until the packetizer is not ready or a pump produces nothing.
            while (_packetizer.ReadyToPump && _packetizer.Pump(_emit) > 0) { }
        } finally { _sink = null; }
    }

    public void Flush(TimedPcmSink sink) {
        _sink = sink;
        try { _packetizer.Flush(_emit); } finally { _sink = null; }
    }

    private void Emit(ReadOnlySpan<byte> packet) {
        var sink = _sink!;
        var total = packet.Length / 4;
        var offset = 0;
        while (offset < total) {
            var o = _outputFrames + offset;
            var s = SegmentAt(o);
            var takeFrames = total - offset;
            if (s + 1 < _segments.Count) {
                // ceil((start*48000) / deviceRate): crossing at or past the next segment's grid point.
                var boundary = (_segments[s + 1].InputStart * OutRate + _deviceRate - 1) / _deviceRate;
                // Clips the slice so that it ends where the next segment starts. For example, at
                // 44100 Hz a next start of 441 input frames maps to output frame 480.
                takeFrames = (int)Math.Min(takeFrames, boundary - o);
            }
            ref var seg = ref CollectionsMarshal.AsSpan(_segments)[s];
            // The time since the segment start is kept as an integer scaled by 48000 times
            // deviceRate, and Int128 keeps the product from overflowing. For example, at 44100 Hz
            // with InputStart 0 and o = 48000, the result is exactly one second of QPC ticks.
            var offsetInSegment = (Int128)(o * _deviceRate - seg.InputStart * OutRate) * _qpcFrequency;
            var denom = (Int128)OutRate * _deviceRate;
            var qpc = seg.Qpc + (long)((offsetInSegment + denom / 2) / denom);
            var disc = seg.Discontinuity;
            // The discontinuity flag is passed on only with the first slice taken from this
            // segment.
            if (disc) { seg.Discontinuity = false; }
            sink(packet.Slice(offset * 4, takeFrames * 4), qpc, seg.TimestampError, disc);
            offset += takeFrames;
        }
        _outputFrames += total;
        PruneConsumed();
    }

    /// <summary>
    /// Returns the last segment whose start, scaled to a common rate, is at or before output frame
    /// o, or index 0 if none is.
    /// </summary>
    private int SegmentAt(long o) {
        var limit = o * _deviceRate;
        for (var i = _segments.Count - 1; i > 0; i--) {
            if (_segments[i].InputStart * OutRate <= limit) { return i; }
        }
        return 0;
    }

    private void PruneConsumed() {
        var consumedInput = _outputFrames * _deviceRate;
        var keep = 0;
        // Always keeps the newest segment so that later slices still have a segment to map to.
        while (keep < _segments.Count - 1 &&
               (_segments[keep].InputStart + _segments[keep].Frames) * OutRate <= consumedInput) { keep++; }
        if (keep > 0) { _segments.RemoveRange(0, keep); }
    }
}
