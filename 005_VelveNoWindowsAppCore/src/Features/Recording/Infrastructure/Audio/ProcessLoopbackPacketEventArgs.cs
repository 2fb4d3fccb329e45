using NAudio.Wave;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// DataAvailable payload for <see cref="ProcessLoopbackCapture"/>. A raw
/// <see cref="WaveInEventArgs"/> carries only a byte buffer and byte count, which
/// loses the per-packet flags and frame count; cross-modal sync needs both
/// (AUDCLNT_BUFFERFLAGS_SILENT / DATA_DISCONTINUITY), so this subclass exposes them.
/// </summary>
internal sealed class ProcessLoopbackPacketEventArgs : WaveInEventArgs
{
    public ProcessLoopbackPacketEventArgs(byte[] buffer, int bytes, int frames, int flags, long qpcPosition)
        : base(buffer, bytes)
    {
        Frames = frames;
        Flags = flags;
        QpcPosition = qpcPosition;
    }

    public int Frames { get; }
    public int Flags { get; }
    public long QpcPosition { get; }

    /// <summary>
    /// Flags are stored unchanged from the engine, so these tests read the same bits that the
    /// capture loop checks.
    /// </summary>
    public bool IsSilent => (Flags & ProcessLoopbackInterop.AUDCLNT_BUFFERFLAGS_SILENT) != 0;
    public bool IsTimestampError => (Flags & ProcessLoopbackInterop.AUDCLNT_BUFFERFLAGS_TIMESTAMP_ERROR) != 0;
    public bool IsDiscontinuity => (Flags & ProcessLoopbackInterop.AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY) != 0;
}
