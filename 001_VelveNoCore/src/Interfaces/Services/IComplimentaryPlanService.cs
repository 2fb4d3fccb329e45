/*
 * Grants or removes a complimentary plan by user guid, with an actor and a reason, and returns an
 * outcome; the launch offer takes an int id and yields only a bool.
 */
namespace VelveNo.Core.Interfaces.Services;

public interface IComplimentaryPlanService
{
    Task<ComplimentaryPlanOutcome> GrantAsync(Guid userGuid, string planId, string actor, string reason, CancellationToken ct);
    Task<ComplimentaryPlanOutcome> RemoveAsync(Guid userGuid, string actor, string reason, CancellationToken ct);
    Task<bool> TryGrantLaunchOfferAsync(int userId, CancellationToken ct);
}

public enum ComplimentaryPlanStatus
{
    Granted,
    Removed,
    UserNotFound,
    NotComplimentary,
    InvalidPlan,
    HasSubscription,
    StripeRefused
}
