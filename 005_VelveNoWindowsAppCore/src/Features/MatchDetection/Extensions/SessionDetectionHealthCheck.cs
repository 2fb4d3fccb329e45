/*
 * Exposes the session-detection coordinator's counters as health-check data: each call reads one
 * metrics snapshot and copies its start, end, phase-transition and active-session counts under
 * fixed snake_case keys.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Extensions;

/// <summary>
/// Diagnostics health check for session-detection coordinator.
/// </summary>
internal sealed class SessionDetectionHealthCheck : IHealthCheck
{
    /// <summary>
    /// Only read here; the check holds no state of its own between calls.
    /// </summary>
    private readonly SessionDetectionCoordinator _coordinator;

    public SessionDetectionHealthCheck(SessionDetectionCoordinator coordinator)
    {
        _coordinator = coordinator;
    }

    public Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        var metrics = _coordinator.GetMetrics();
        // Renaming a key changes the name of the data entry the health report exposes; the values
        // are copied from the snapshot as they are.
        var data = new Dictionary<string, object>
        {
            ["start_candidates_received"] = metrics.StartCandidatesReceived,
            ["starts_confirmed"] = metrics.StartsConfirmed,
            ["start_drops_cooldown"] = metrics.StartCandidatesDroppedByCooldown,
            ["end_candidates_received"] = metrics.EndCandidatesReceived,
            ["ends_confirmed"] = metrics.EndsConfirmed,
            ["end_drops_cooldown"] = metrics.EndCandidatesDroppedByCooldown,
            ["phase_transitions"] = metrics.PhaseTransitionsPublished,
            ["sessions_active"] = metrics.SessionsActive,
        };

        // Session detection always reports healthy; the counters are surfaced as data.
        return Task.FromResult(HealthCheckResult.Healthy("session detection ok", data));
    }
}
