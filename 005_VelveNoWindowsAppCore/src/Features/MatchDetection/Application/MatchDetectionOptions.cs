namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Application;

/// <summary>
/// Configurable options for the match detection pipeline.
/// </summary>
public sealed class MatchDetectionOptions
{
    /// <summary>
    /// Match detection runs unless this is explicitly set to false.
    /// </summary>
    public bool Enabled { get; set; } = true;
}
