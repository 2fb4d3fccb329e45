/*
 * Port for asking the server to delete one match by its GUID, reporting a closed set of outcomes.
 */
namespace VelveNo.WindowsApp.Core.Features.MatchDeletion;

public interface IMatchDeletionApiClient
{
    Task<ServerMatchDeleteOutcome> DeleteAsync(Guid matchGuid, CancellationToken cancellationToken);
}

public enum ServerMatchDeleteOutcome
{
    Deleted,
    NotFound,
    AlreadyDeleted,
    ShareCleanupPending,
    Unreachable,
    Failed,
}
