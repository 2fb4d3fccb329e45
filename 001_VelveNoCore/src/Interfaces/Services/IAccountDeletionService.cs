/*
 * Account-deletion contract: request and continue each report Deleted, Pending or NotRequested for
 * a user, and GetDueAsync returns a list of user ids bounded by max.
 */
namespace VelveNo.Core.Interfaces.Services;

public enum AccountDeletionOutcome
{
    Deleted,
    Pending,
    NotRequested,
}

public interface IAccountDeletionService
{
    Task<AccountDeletionOutcome> RequestAsync(int userId, CancellationToken runBudget);
    Task<AccountDeletionOutcome> ContinueAsync(int userId, CancellationToken cancellationToken);
    Task<IReadOnlyList<int>> GetDueAsync(int max, CancellationToken cancellationToken);
}
