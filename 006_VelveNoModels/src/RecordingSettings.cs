using VelveNo.Models.Recording;

namespace VelveNo.Models;

/// <summary>
/// Recording settings.
/// </summary>
public class RecordingSettings
{
    /// <summary>
    /// Quality preset (High/Medium/Low).
    /// </summary>
    public RecordingQualityOption Quality { get; set; } = RecordingQualityOption.Medium;

    /// <summary>
    /// Seconds to capture after match ends (freeze detection threshold)
    /// </summary>
    public int PostMatchCaptureDurationSeconds { get; set; } = 20;


    /// <summary>
    /// Enable GPU hardware acceleration for encoding (requires compatible GPU)
    /// </summary>
    public bool UseGpuAcceleration { get; set; } = true;

    /// <summary>
    /// Enable adaptive quality switching between game resolutions.
    /// </summary>
    public bool EnableAdaptiveQuality { get; set; } = true;

    /// <summary>
    /// Maximum resolution height to record at (480, 720, 1080, 1440, 2160)
    /// </summary>
    public int MaxResolutionHeight { get; set; } = 1080;


    /// <summary>
    /// Additional ffmpeg bitrate override (e.g., "3000k", kbps integer).
    /// </summary>
    public string? CustomBitrate { get; set; }

    /// <summary>
    /// Additional ffmpeg encoder preset override (e.g., p1..p7 for NVENC).
    /// </summary>
    public string? CustomPreset { get; set; }

    /// <summary>
    /// Per-game recording configuration.
    /// </summary>
    public GameRecordingSettings GameSettings { get; set; } = new();
}

/// <summary>
/// Game recording settings.
/// </summary>
public class GameRecordingSettings
{
    /// <summary>
    /// Call of Duty MW3 recording configuration.
    /// </summary>
    public CallOfDutySettings CallOfDuty { get; set; } = new();
}

/// <summary>
/// Call Of Duty Mw3 settings.
/// </summary>
public class CallOfDutySettings
{
    /// <summary>
    /// Record pre-match loading screen (optional, disabled by default)
    /// </summary>
    public bool CapturePreMatch { get; set; } = false;

    /// <summary>
    /// Seconds to keep recording after the match ends.
    /// </summary>
    public int PostMatchDurationSeconds { get; set; } = 20;

    /// <summary>
    /// Seconds to capture before match starts (loading screen)
    /// </summary>
    public int PreMatchDurationSeconds { get; set; } = 5;
}
