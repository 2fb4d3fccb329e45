namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Color space of a frame surface.
/// </summary>
public enum ColorSpace
{
    /// <summary>
    /// sRGB is 0 and therefore the default; the lowercase member name is used as it stands.
    /// </summary>
    sRGB = 0,
    BT709 = 1,
    BT601 = 2,
}
