namespace VelveNo.WindowsApp.Core.Host.Gates;

/// <summary>
/// Interface for app version status checking
/// </summary>
public interface IUpdateGate
{
    /// <summary>
    /// Sets the app version status and related information
    /// </summary>
    void SetUpdateStatus(bool isLatest, string? currentVersion = null, string? requiredVersion = null);

    /// <summary>
    /// Gets whether app version has been checked
    /// </summary>
    bool IsUpdateChecked { get; }

    /// <summary>
    /// Gets whether current app version is current
    /// </summary>
    bool IsLatestVersion { get; }

    /// <summary>
    /// Gets the current app version
    /// </summary>
    string? CurrentVersion { get; }

    /// <summary>
    /// Gets the required app version
    /// </summary>
    string? RequiredVersion { get; }
}
