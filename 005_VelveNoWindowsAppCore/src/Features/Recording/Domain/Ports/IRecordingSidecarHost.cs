namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>
/// The side of an encoder that hosts a recording's per-track WAV sidecars: where each track
/// writes, how much game audio has landed, and the per-track metadata written at stop.
/// </summary>
public interface IRecordingSidecarHost
{
    /// <summary>Path of the WAV for a track ("game", "microphone" or "voicechat").</summary>
    string GetSidecarWavPath(string trackName);

    /// <summary>Cumulative bytes written into the game WAV so far.</summary>
    void OnGameAudioBytesWritten(long totalBytesWritten);

    /// <summary>Writes the track's metadata JSON next to its WAV.</summary>
    Task SaveWavMetadataAsync(string trackName, long firstFrameUtcTicks, int sampleRate,
        long totalSamples, long? firstRealAudioUtcTicks = null, long? firstRealAudioQpc = null,
        long wavHeadFrames = 0, string? captureMode = null, string? placement = null);
}
