namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Value range of a frame surface's color samples.
/// </summary>
public enum ColorRange
{
    /// <summary>
    /// Full is 0, so a default-initialized value means full range.
    /// </summary>
    Full = 0,
    Limited = 1,
}
