/*
 * Immutable record holding a match Guid, its finalization time and an optional CurrentStartingSR;
 * equality compares all three values.
 */
namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application
{
    internal sealed record PendingEndingSRCapture(Guid MatchGuid, DateTimeOffset FinalizedAt, int? CurrentStartingSR);
}
