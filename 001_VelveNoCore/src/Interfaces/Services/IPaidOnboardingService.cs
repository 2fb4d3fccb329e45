using VelveNo.Models.DTO;

namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// A paid user's first-week onboarding episode: start, read, mark assistance shown, dismiss.
/// </summary>
public interface IPaidOnboardingService
{
    /// <summary>
    /// Keyed by subscription; Try means an episode may not be started.
    /// </summary>
    Task TryStartAsync(int subscriptionId, CancellationToken ct = default);
    Task<PaidOnboardingDto?> GetAsync(int userId, CancellationToken ct = default);
    /// <summary>
    /// The episode id must match the user's current episode; null means no episode to update.
    /// </summary>
    Task<PaidOnboardingDto?> MarkAssistanceShownAsync(int userId, Guid episodeId, CancellationToken ct = default);
    Task<PaidOnboardingDto?> DismissAsync(int userId, Guid episodeId, string kind, CancellationToken ct = default);
}
