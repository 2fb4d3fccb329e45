namespace VelveNo.Models.Matches;

/// <summary>
/// The roles a file of a match can be uploaded under, and which of them may leave the device or be
/// exposed on a public share.
/// </summary>
public static class MatchFileRoles
{
    // role names the uploader is allowed to declare; everything else is refused at upload
    public const string Raw = "raw";
    /// <summary>
    /// IsKnown compares these ordinally, so an upload must use exactly this lower-case spelling,
    /// while StaysOnDevice and CanExposeOnPublicShare ignore case.
    /// </summary>
    public const string Input = "input";
    public const string Thumb = "thumb";
    public const string Thumbnail = "thumbnail";
    public const string AudioMic = "audio_mic";
    public const string AudioVoice = "audio_voice";
    public const string Manifest = "manifest";
    public const string Clip = "clip";
    public const string ClipPoster = "clip_poster";
    public const string Reel = "reel";

    /// <summary>True if the role names a file this server expects. Anything else is refused at upload.</summary>
    public static bool IsKnown(string? role) => role is not null && All.Contains(role);

    /// <summary>
    /// True if the file must not leave the device it was recorded on: the microphone and voice tracks.
    /// </summary>
    public static bool StaysOnDevice(string? role) =>
        role is not null && DeviceOnly.Contains(role, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True if a public share may expose the file: a thumbnail always, the input data only when the
    /// player has agreed to show inputs.
    /// </summary>
    public static bool CanExposeOnPublicShare(string? role, bool showInputs) =>
        role is not null && (
            role.Equals(Thumb, StringComparison.OrdinalIgnoreCase) ||
            role.Equals(Thumbnail, StringComparison.OrdinalIgnoreCase) ||
            (showInputs && role.Equals(Input, StringComparison.OrdinalIgnoreCase)));

    /// <summary>The files the uploader may declare.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> All = new[]
    {
        Raw, Input, Thumb, Thumbnail, AudioMic, AudioVoice, Manifest, Clip, ClipPoster, Reel,
    };

    /// <summary>The files that stay on the device.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> DeviceOnly = new[]
    {
        AudioMic, AudioVoice,
    };

    /// <summary>
    /// Input and Manifest are listed here beside the thumbnails, but CanExposeOnPublicShare does
    /// not consult this list and never admits Manifest.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> PublicShareSidecars = new[]
    {
        Input, Manifest, Thumb, Thumbnail,
    };
}
