using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Port for creating, resolving, and freezing the policy-driven detection strategy.
/// The concrete adapter lives in the presentation or outer-infrastructure layer.
/// </summary>
public interface IPolicyStrategyFactory
{
    /// <summary>
    /// Resolves the active policy for the game and context, builds a scoped snapshot engine,
    /// and returns the resulting strategy (or null if no policy is active).
    /// </summary>
    Task<IPolicyDetectionStrategy?> CreateAsync(
        string gameId,
        DetectionContext context,
        CancellationToken ct = default);

    /// <summary>
    /// Resolves, builds, and freezes the strategy for the current detection session.
    /// </summary>
    Task<IPolicyDetectionStrategy?> CreateAndFreezeAsync(
        string gameId,
        DetectionContext context,
        CancellationToken ct = default);
}
