using VelveNo.WindowsApp.Core.Shared;

namespace VelveNo.WindowsApp.Core.Features.Clips.Application;

/// <summary>
/// RootDirectory is the root that OwnedClipPath expects clips to sit exactly one folder below.
/// </summary>
public sealed class ClipsOptions
{
    /// <summary>Where cut clips live.</summary>
    public string RootDirectory { get; set; }
        = AppPaths.Combine("clips");

    /// <summary>ffmpeg normally cuts in a second on a laptop; this bounds a hung run.</summary>
    public TimeSpan CutTimeout { get; set; } = TimeSpan.FromMinutes(2);
}
