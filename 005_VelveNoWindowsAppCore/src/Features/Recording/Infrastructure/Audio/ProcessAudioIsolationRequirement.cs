namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// Decides whether to use per-process (<c>ProcessLoopback</c>) capture or to degrade to
/// mixed device audio. Per-process loopback needs a minimum Windows build, so older
/// systems always degrade.
/// </summary>
public static class ProcessAudioIsolationRequirement
{
    /// <summary>Minimum Windows build for per-process (<c>ProcessLoopback</c>) capture (Windows 11).</summary>
    public const int MinimumWindowsBuild = 20348;

    /// <summary>Development-only shim that temporarily exercises the Windows 10 lane on a dev PC.</summary>
    public const string SimulateWindows10Variable = "Audio__SimulateWindows10";

    /// <summary>Pure core — whether a given build supports per-process capture.</summary>
    public static bool IsSatisfiedBy(int windowsBuild) => windowsBuild >= MinimumWindowsBuild;

    /// <summary>Whether the current OS supports per-process capture right now.</summary>
    public static bool IsSatisfied()
    {
        // A value set on the test seam wins over both the simulation switch and the real OS build,
        // and it flows only along the current async context.
        bool? available = AvailableForTests.Value;
        if (available.HasValue) return available.Value;
        // The simulation is checked first, so a development machine on a new build still takes the
        // degraded device-audio path when it is switched on.
        return !SimulatesWindows10() && IsSatisfiedBy(Environment.OSVersion.Version.Build);
    }

    /// <summary>
    /// Whether the explicitly configured Windows 10 simulation should be used. It is
    /// strictly limited to the development environment and cannot impact installed clients.
    /// </summary>
    public static bool SimulatesWindows10()
        => string.Equals(Environment.GetEnvironmentVariable(SimulateWindows10Variable),
                         "true",
                         StringComparison.OrdinalIgnoreCase)
        && string.Equals(Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                         ?? Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"),
                         "Development",
                         StringComparison.OrdinalIgnoreCase);

    /// <summary>Test-only seam. Lets tests force the satisfying / non-satisfying path.</summary>
    internal static readonly AsyncLocal<bool?> AvailableForTests = new();
}
