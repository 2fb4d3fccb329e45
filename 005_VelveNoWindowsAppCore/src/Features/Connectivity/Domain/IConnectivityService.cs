namespace VelveNo.WindowsApp.Core.Features.Connectivity.Domain;

/// <summary>
/// Represents the system's network connectivity state.
/// </summary>
public enum ConnectivityState
{
    /// <summary>Full connectivity to both API and CDN. Real-time entitlements.</summary>
    Online,

    /// <summary>CDN or partial connectivity lost. Cached entitlements only.</summary>
    Degraded,

    /// <summary>No connectivity to API or CDN. Fallback to FREE tier.</summary>
    Offline
}

/// <summary>
/// Guidance for game-context entitlement resolution given current connectivity.
/// </summary>
public enum EntitlementMode
{
    /// <summary>Trust API tier on first login while online.</summary>
    RealTime,

    /// <summary>Use cached tier from persisted session metadata.</summary>
    Cached,

    /// <summary>Fall back to FREE for all new game session stamps.</summary>
    FallbackFree
}

/// <summary>
/// Port for monitoring and retrieving system network connectivity state.
/// </summary>
/// <remarks>
/// Lifetime: application-scoped singleton — all synchronous gates and tier resolution share one source.
/// Thread-safe. <see cref="ProbeAsync"/> performs network I/O and is safe to call concurrently.
/// </remarks>
public interface IConnectivityService
{
    /// <summary>
    /// Gets the most recently known network connectivity state.
    /// </summary>
    /// <remarks>
    /// Reads as <see cref="ConnectivityState.Offline"/> when <see cref="IsForceOffline"/> is set,
    /// regardless of the probe-driven state underneath.
    /// </remarks>
    ConnectivityState CurrentState { get; }

    /// <summary>
    /// Gets the timestamp of when the system was last known to be online (both API and CDN verified).
    /// Timezone: UTC.
    /// </summary>
    DateTimeOffset? LastOnlineAt { get; }

    /// <summary>
    /// Developer-only offline simulation. When true, <see cref="CurrentState"/> reports
    /// <see cref="ConnectivityState.Offline"/> regardless of measured connectivity, exercising
    /// the full offline gate stack (capture, clips, analysis, sync, fail-to-limited). Not persisted.
    /// </summary>
    bool IsForceOffline { get; set; }

    /// <summary>
    /// Event raised when the system network state changes.
    /// </summary>
    event EventHandler<ConnectivityStateChangedEventArgs>? StateChanged;

    /// <summary>
    /// Actively probes the API and CDN health endpoints to determine current connectivity.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The discovered connectivity state.</returns>
    Task<ConnectivityState> ProbeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts background monitoring of network connectivity.
    /// Should be called at host startup (IHostedService.StartAsync).
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task StartMonitoringAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops background monitoring of network connectivity.
    /// Should be called at host shutdown (IHostedService.StopAsync).
    /// </summary>
    Task StopMonitoringAsync();
}
