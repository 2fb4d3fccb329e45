namespace VelveNo.Core.Features.Shares;

/// <summary>
/// How the desktop client captures the game's own audio for a share rendition.
/// Persisted as a varchar on <c>share_renditions.capture_mode</c> and echoed onto the
/// finalized <c>media</c> JSON, so the constants are the exact on-disk values.
/// </summary>
public static class GameAudioCaptureModes
{
    /// <summary>
    /// Isolated per-process WASAPI loopback of the game's own process — master includes
    /// the Batocera/PCSX2 host's SFX. The default; nothing to install.
    /// </summary>
    public const string Process = "process";

    /// <summary>
    /// Whole-endpoint WASAPI loopback filtered to the games pid-tree — master is true
    /// game-engine master, no host. Opt-in (Settings → Clipping), needs a virtual
    /// cable/SteelSeries Sonar and a friend's/pal's machine running the game.
    /// </summary>
    public const string Endpoint = "endpoint";
}
