namespace VelveNo.WindowsApp.Core.Features.Clips.Application;

/// <summary>The source video's first video stream as ffmpeg reports it; each part null when unknown.</summary>
public sealed record ClipSource(string? VideoCodec, int? Width, int? Height, double? Fps);
