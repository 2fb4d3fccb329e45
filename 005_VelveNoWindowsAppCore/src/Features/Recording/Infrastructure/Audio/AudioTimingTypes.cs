using NAudio.Wave;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>A clock in raw performance-counter ticks, the unit audio packets are stamped in.</summary>
public interface IQpcClock
{
    /// <summary>The counter now, in ticks of <see cref="Frequency"/>.</summary>
    long Now { get; }

    /// <summary>Ticks per second.</summary>
    long Frequency { get; }
}

/// <summary>Receives one finished 48 kHz stereo 16-bit packet.</summary>
internal delegate void AudioPacketSink(ReadOnlySpan<byte> packet);

/// <summary>Receives converted PCM placed at a QPC time, with the packet's capture flags.</summary>
internal delegate void TimedPcmSink(ReadOnlySpan<byte> pcm, long qpc, bool timestampError, bool discontinuity);

/// <summary>
/// Receives one device packet as captured: its bytes in the device format, its QPC capture time and
/// the WASAPI buffer flags (0x1 data discontinuity, 0x2 silent, 0x4 timestamp error).
/// </summary>
internal delegate void TimedAudioPacketHandler(ReadOnlySpan<byte> data, long qpc, int flags);

/// <summary>
/// An audio source that stamps every packet with its capture time on the QPC axis.
/// </summary>
internal interface ITimedAudioSource : IDisposable
{
    event TimedAudioPacketHandler? PacketCaptured;

    /// <summary>The device format the packets arrive in; read once <see cref="Started"/> completed.</summary>
    WaveFormat WaveFormat { get; }

    /// <summary>True for a render endpoint read through loopback, false for a capture endpoint.</summary>
    bool IsLoopback { get; }

    /// <summary>Completes once the device runs; faults when it could not be started.</summary>
    Task Started { get; }

    void StartRecording();

    void StopRecording();
}

/// <summary>How a track gets its sound.</summary>
public enum TrackCaptureMode
{
    /// <summary>The game process's own audio (process loopback).</summary>
    ProcessLoopback,

    /// <summary>Everything played on a render endpoint.</summary>
    EndpointLoopback,

    /// <summary>A capture endpoint such as a microphone.</summary>
    EndpointCapture,

    /// <summary>No source: the track is written as silence on the shared timeline.</summary>
    SilenceOnly,
}
