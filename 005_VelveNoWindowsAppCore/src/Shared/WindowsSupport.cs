/*
 * Decides whether a Windows build number meets MinimumBuild: IsSupported(19041) is true and
 * IsSupported(19040) is false.
 */
namespace VelveNo.WindowsApp.Core.Shared;

public static class WindowsSupport
{
    public const int MinimumBuild = 19041;

    public static bool IsSupported(int windowsBuild) => windowsBuild >= MinimumBuild;
}
