namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// A captured audio packet stamped with the instant it was captured, as a QPC count.
/// </summary>
internal readonly record struct TimedAudioPacket(byte[] Buffer, int Count, long Qpc, bool TimestampError, bool Discontinuity);
