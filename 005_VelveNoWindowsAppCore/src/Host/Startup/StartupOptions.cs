namespace VelveNo.WindowsApp.Core.Host.Startup;

/// <summary>
/// Configuration options for startup coordination behavior.
/// </summary>
/// <param name="ParticipantStartupTimeout">
/// Maximum time allowed for each participant to start.
/// Participants that exceed this timeout fail startup.
/// </param>
/// <param name="ParticipantShutdownTimeout">
/// Maximum time allowed for each participant to stop gracefully.
/// </param>
/// <param name="RollbackTimeout">
/// Time allowed for rollback operations during failed startup.
/// </param>
public sealed record StartupOptions(
    TimeSpan ParticipantStartupTimeout = default,
    TimeSpan ParticipantShutdownTimeout = default,
    TimeSpan RollbackTimeout = default)
{
    /// <summary>
    /// Default options: 30 seconds startup, 10 seconds shutdown, 5 seconds rollback.
    /// </summary>
    public static StartupOptions Default => new(
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(5));
}
