using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;

/// <summary>
/// Conservative post-sync retention policy for local match files.
/// Cloud upload remains the durability boundary; protected matches are audited and skipped.
/// </summary>
public interface ILocalRecordingCleanupService
{
    /// <summary>
    /// Returns an outcome instead of throwing so skips and failures can be reported per match.
    /// </summary>
    Task<LocalRecordingCleanupResult> CleanupAsync(Guid matchGuid, CancellationToken ct = default);
}

/// <summary>
/// Only Deleted means local files were removed; every other outcome leaves them in place.
/// </summary>
public enum LocalRecordingCleanupOutcome
{
    Deleted,
    SkippedDisabled,
    SkippedNotSynced,
    SkippedProtected,
    Failed
}
