using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// Turns device-rate interleaved PCM into exact 3840-byte packets of 48 kHz interleaved
/// int16 — the loopback container's contract. Shared verbatim by both capture paths, so
/// the gate / floor / accounting rule can only exist in one form.
/// </summary>
/// <remarks>
/// Resampling is a pull stage: the read below produces up to one chunk of output, which
/// may exceed any caller's packet-aligned read, so output lands in a carry buffer and
/// leaves only in whole packets. The gate applies BEFORE the pull — nothing may leave the
/// resampler before the first device packet's origin exists.
/// </remarks>
internal sealed class DeviceAudioPacketizer
{
    public const int TargetSampleRate = 48000;
    /// <summary>
    /// Two channels of int16: 4 bytes per frame.
    /// </summary>
    public const int OutputBlockAlign = sizeof(short) * 2;
    /// <summary>
    /// 3840 bytes / 4 = 960 frames = 20 ms at 48 kHz.
    /// </summary>
    public const int PacketBytes = 3840;

    private readonly BufferedWaveProvider _ring;
    private readonly byte[] _chunk;
    private readonly IWaveProvider _pcm16;
    private byte[] _carry;
    private int _carryLen;

    public DeviceAudioPacketizer(WaveFormat deviceFormat, int leftIndex, int rightIndex, float volume)
    {
        var standard = deviceFormat.AsStandardWaveFormat();
        _ring = new BufferedWaveProvider(standard)
        {
            BufferLength = Math.Max(standard.AverageBytesPerSecond * 4, 1 << 20),
            DiscardOnBufferOverflow = true,
            ReadFully = false
        };

        ISampleProvider samples = _ring.ToSampleProvider();
        samples = new StereoSelectSampleProvider(samples, standard.Channels, leftIndex, rightIndex, volume);
        // The resampler is inserted only when the device rate differs; at 48 kHz samples pass
        // straight through.
        if (standard.SampleRate != TargetSampleRate)
            samples = new WdlResamplingSampleProvider(samples, TargetSampleRate);

        _pcm16 = new SampleToWaveProvider16(samples);

        // One 20 ms device packet at the device's byte rate.
        // Held ~25% higher so sub-20 ms jitter never trips the gate.
        GateBytes = (int)(standard.AverageBytesPerSecond * 0.02 * 1.25);

        // Two packets per pull; the resampler may return fewer bytes or an amount that is not
        // packet-aligned, which is why the carry exists.
        _chunk = new byte[PacketBytes * 2];
        _carry = new byte[PacketBytes * 2];
    }

    public int GateBytes { get; }

    internal BufferedWaveProvider Ring => _ring;

    public int BufferedBytes => _ring.BufferedBytes;

    /// <summary>True once the ring holds at least one device packet — the gate.</summary>
    public bool ReadyToPump => _ring.BufferedBytes >= GateBytes;

    /// <summary>Ring.AddSamples with drop accounting; false means overflow discarded data.</summary>
    public bool AddSamples(byte[] buffer, int offset, int count)
    {
        var before = _ring.BufferedBytes;
        _ring.AddSamples(buffer, offset, count);
        // If the ring discarded part of the input, it grew by less than count.
        return _ring.BufferedBytes >= before + count;
    }

    /// <summary>
    /// Pull one resampler chunk and emit every complete 3840-byte packet; returns the
    /// bytes read (0 once the ring is exhausted). The device thread alone pumps, so the
    /// synchronous pull points (gate / finish / live fill) never race an emit.
    /// </summary>
    public int Pump(AudioPacketSink emit)
    {
        var read = _pcm16.Read(_chunk, 0, _chunk.Length);
        if (read <= 0) return 0;

        // The carry holds fewer than PacketBytes after each pump, so growth happens only if a read
        // exceeds the free space.
        if (_carry.Length - _carryLen < read)
            Array.Resize(ref _carry, Math.Max(_carry.Length * 2, _carryLen + read));
        Buffer.BlockCopy(_chunk, 0, _carry, _carryLen, read);
        _carryLen += read;

        int offset = 0;
        while (_carryLen - offset >= PacketBytes)
        {
            emit(_carry.AsSpan(offset, PacketBytes));
            offset += PacketBytes;
        }
        if (offset > 0)
        {
            // The sub-packet remainder is shifted to the front so the next pull appends after it.
            Buffer.BlockCopy(_carry, offset, _carry, 0, _carryLen - offset);
            _carryLen -= offset;
        }
        return read;
    }

    /// <summary>Drain the resampler into the carry (stop / device-loss finalization).</summary>
    /// <remarks>
    /// Whole packets leave through <paramref name="emit"/>; the sub-packet remainder is
    /// emitted 4-byte-aligned — a last partial block only, so the timeline tail stays a
    /// single sample shorter than wall-clock at most, far inside the container tolerance.
    /// </remarks>
    public void Flush(AudioPacketSink emit)
    {
        // Pumps until the ring and the resampler give nothing more.
        while (Pump(emit) > 0)
        {
        }

        // Rounds down to whole 4-byte frames; e.g. a carry of 1,002 bytes emits 1,000.
        var aligned = _carryLen - _carryLen % OutputBlockAlign;
        if (aligned > 0) emit(_carry.AsSpan(0, aligned));
        _carryLen = 0;
    }
}
