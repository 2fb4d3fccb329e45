namespace VelveNo.WindowsApp.Core.Host.Ipc;

/// <summary>
/// Result of version compatibility check between Electron and C# agent
/// </summary>
public record VersionCompatibilityResult(
    bool IsCompatible,
    string Reason,
    bool RequiresAgentUpdate
);

/// <summary>
/// Enforces exact major.minor.patch.build version matching between Electron and C# agent.
///
/// Any cross-version skew is rejected (fail-fast).
/// </summary>
public static class VersionHandshake
{
    /// <summary>
    /// Check if Electron and C# agent versions are exactly compatible.
    /// Enforces strict major.minor.patch.build matching.
    /// </summary>
    /// <param name="electronVersion">Electron app version (e.g., 1.0.139)</param>
    /// <param name="agentVersion">C# agent version (e.g., 1.0.139)</param>
    /// <returns>Compatibility result with reason</returns>
    public static VersionCompatibilityResult CheckCompatibility(
        Version electronVersion,
        Version agentVersion)
    {
        // Both arguments are required; null throws instead of yielding an incompatible result.
        if (electronVersion == null)
            throw new ArgumentNullException(nameof(electronVersion));

        if (agentVersion == null)
            throw new ArgumentNullException(nameof(agentVersion));

        // Exact match required: major.minor.patch.build
        if (!electronVersion.Equals(agentVersion))
        {
            return new VersionCompatibilityResult(
                IsCompatible: false,
                Reason: $"Version mismatch: Electron v{electronVersion}, Agent v{agentVersion}. " +
                        $"Exact match required.",
                RequiresAgentUpdate: true
            );
        }

        // Versions match exactly
        return new VersionCompatibilityResult(
            IsCompatible: true,
            Reason: $"Versions match: v{electronVersion}",
            RequiresAgentUpdate: false
        );
    }

    /// <summary>
    /// Parse version string (major.minor.patch or major.minor.patch.build format).
    /// </summary>
    /// <param name="versionString">Version string (e.g., "1.0.8" or "1.0.8.0")</param>
    /// <returns>Parsed Version object</returns>
    public static Version ParseVersion(string versionString)
    {
        // Whitespace-only input is rejected the same as null or empty.
        if (string.IsNullOrWhiteSpace(versionString))
            throw new ArgumentException("Version string cannot be null or empty", nameof(versionString));

        // Split off any pre-release/build suffix (e.g. "1.0.186-beta" -> "1.0.186").
        var core = versionString.Split('-')[0];
        // Only the text before the first '-' is parsed, so "1.0.186-beta" gives 1.0.186.0.
        var parts = core.Split('.');

        // A single component such as "1" is rejected; at least major.minor is required.
        if (parts.Length < 2)
            throw new FormatException($"Invalid version format: {versionString}");

        // int.Parse throws FormatException or OverflowException on a non-numeric or oversized
        // component.
        var major = int.Parse(parts[0]);
        var minor = int.Parse(parts[1]);
        var patch = parts.Length > 2 ? int.Parse(parts[2]) : 0;
        var build = parts.Length > 3 ? int.Parse(parts[3]) : 0;

        return new Version(major, minor, patch, build);
    }
}
