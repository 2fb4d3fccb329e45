namespace VelveNo.WindowsApp.Core.Features.Clips.Application;

/// <summary>The configured ffmpeg binary (MediaTools:FfmpegPath) is missing or can't be started.</summary>
public sealed class FfmpegNotFoundException : Exception
{
    public FfmpegNotFoundException(string path, Exception? inner = null)
        : base($"ffmpeg was not found at '{path}'. Set MediaTools:FfmpegPath.", inner)
    {
        Path = path;
    }

    public string Path { get; }
}
