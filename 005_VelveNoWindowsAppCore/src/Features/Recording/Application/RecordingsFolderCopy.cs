namespace VelveNo.WindowsApp.Core.Features.Recording.Application;

/// <summary>Copy for the fallback case that still reaches a person: the recordings folder the
/// setting names is not writable, so the session fell back to another folder. The recording itself
/// runs fine, so this copy must not say that recording did not start.</summary>
public static class RecordingsFolderCopy
{
    /// <summary>The error code for this transition.</summary>
    public const string ErrorCode = "RecordingsFolderBlocked";

    /// <summary>
    /// Must not say that recording did not start, because the recording is running and only its
    /// folder changed.
    /// </summary>
    public const string Title = "Saving to a backup folder";

    /// <summary>
    /// Both paths are inserted exactly as given, with no quoting or shortening.
    /// </summary>
    public static string Blocked(string configured, string fallback) =>
        $"Windows won't let VelveNo save to {configured}, so your matches are saving to {fallback}. " +
        "If Controlled folder access is on in Windows Security, allow VelveNo there, or pick another folder in Storage settings.";
}
