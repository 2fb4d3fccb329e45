namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>
/// Optional game-context metadata attached to a recording at start time.
/// All fields are nullable — an unset field is omitted from the sidecar.
/// </summary>
/// <param name="GameMode">Competitive mode, e.g. "Ranked", "Custom". <c>null</c> if unknown.</param>
/// <param name="MapName">Map identifier. <c>null</c> if unknown.</param>
/// <param name="PlayerCount">Number of players in the session. <c>null</c> if unknown.</param>
/// <param name="ExpectedDuration">Expected recording length, if known ahead of time.</param>
public sealed record RecordingMetadata(
    string? GameMode,
    string? MapName,
    int? PlayerCount,
    TimeSpan? ExpectedDuration);
