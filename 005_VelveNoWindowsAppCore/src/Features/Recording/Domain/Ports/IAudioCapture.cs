using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>
/// Audio codec for recording.
/// </summary>
public enum AudioCodec
{
    /// <summary>
    /// Same members as the AudioCodec in MatchSession.Domain.Events, but without the string
    /// converter, so System.Text.Json writes it as a number by default.
    /// </summary>
    None,
    Aac,
    Opus,
    Mp3,
}

/// <summary>
/// Frame drop policy managed by the source pump when the encoder backs up.
/// </summary>
public enum FrameDropPolicy
{
    None,
    Oldest,
    OldestNonKeyframe,
    Newest,
    ReduceFps,
}

// Port for game-audio capture: one instance per stream.
public interface IAudioCapture : IAsyncDisposable
{
    /// <summary>
    /// Starts capturing the game's render audio for the recording described by <paramref name="options"/>.
    /// </summary>
    Task StartAsync(IRecordingSidecarHost host, EffectiveRecordingOptions options, CancellationToken ct);

    /// <summary>
    /// Stops capture and releases the process loopback tree.
    /// </summary>
    Task StopAsync(CancellationToken ct);

    /// <summary>
    /// A second start/stop pair, driven by a session clock instead of recording options.
    /// </summary>
    Task StartAsync(ISessionClock clock, CancellationToken ct);
    Task StopAsync();
}
