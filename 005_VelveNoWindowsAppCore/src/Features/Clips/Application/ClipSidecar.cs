namespace VelveNo.WindowsApp.Core.Features.Clips.Application;

/// <summary>
/// The metadata-only sidecar JSON. Contains match_guid/game/bounds/moment hints only — never a
/// snapshot cid, SteamID, lobby/internal IP, display name, or other account/peer identifier.
/// </summary>
public sealed record ClipSidecar(
    string MatchGuid,
    string Game,
    int StartMs,
    int EndMs,
    int DurationMs,
    string Label,
    string? MomentId,
    string Kind,
    string Aspect,
    DateTime CreatedAtUtc,
    // VideoCodec gates off-path ffmpeg decode to the clip's own codec, read from the sidecar
    // rather than a user's argv.
    string? VideoCodec = null,
    // Poster: the clip-adjacent mid-clip JPEG.
    string? PosterPath = null,
    // The clean-source version the editor's staleness check compares against.
    int CleanSourceVersion = 0,
    // The watermark flag, persisted so the editor's preview derives the same overlay the render
    // stamped; null on sidecars from before the flag.
    bool? ShowWatermark = null,
    // The selected kills within the clip bounds; null for older or incomplete sidecars.
    IReadOnlyList<ReelCommands.Shot>? Shots = null,
    // The styled-render kill-count toggle; null when unset.
    bool? KillCounter = null);
