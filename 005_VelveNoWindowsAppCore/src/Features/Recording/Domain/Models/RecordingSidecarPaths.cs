/*
 * Derives the paths of the files written beside a temporary video from that video's path.
 */
namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;

public sealed record RecordingSidecarPaths(
    string GameWavPath,
    string MicWavPath,
    string VoiceWavPath,
    string ControllerPath,
    string VideoMetadataPath)
{
    public static RecordingSidecarPaths For(string tempVideoPath)
    {
        // For a root path this is null, so the WAV paths become bare relative file names.
        var directory = Path.GetDirectoryName(tempVideoPath) ?? string.Empty;
        var baseName = Path.GetFileNameWithoutExtension(tempVideoPath);
        var basePath = Path.Combine(directory, baseName);

        // For C:\tmp\clip.mp4 this gives C:\tmp\clip_game.wav, C:\tmp\clip.controller.json and
        // C:\tmp\clip.mp4.json, where only the metadata path keeps the video extension.
        return new RecordingSidecarPaths(
            GameWavPath: basePath + "_game.wav",
            MicWavPath: basePath + "_mic.wav",
            VoiceWavPath: basePath + "_voice.wav",
            ControllerPath: Path.ChangeExtension(tempVideoPath, ".controller.json"),
            VideoMetadataPath: tempVideoPath + ".json");
    }
}
