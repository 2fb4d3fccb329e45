/*
 * Enumerates four match sync states, LocalOnly through FullySync, valued 0 to 3.
 */
namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain;

public enum MatchSyncStatus
{
    LocalOnly,
    PartialSync,
    RemoteOnly,
    FullySync
}
