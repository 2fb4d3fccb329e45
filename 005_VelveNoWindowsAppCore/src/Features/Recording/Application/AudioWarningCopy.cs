namespace VelveNo.WindowsApp.Core.Features.Recording.Application;

/// <summary>
/// Single source of truth for the surfaced audio warning strings the UI and
/// notification/persistence path consume. Keep these stable: they are surfaced to the user verbatim and
/// matched against in tests; they are not serialized into run events.
/// </summary>
public static class AudioWarningCopy
{
    /// <summary>
    /// Shown to the user verbatim and matched in tests, so any wording change must update those
    /// tests.
    /// </summary>
    public const string NoGameAudio =
        "VelveNo couldn't find the game's audio, so this recording has no game sound.";

    public const string NoMic =
        "No microphone found, so this recording has no mic audio. Check your mic in Recording settings.";

    public const string NoVoiceChat =
        "No voice chat device found, so this recording has no voice chat. Check the device in Recording settings.";
}
