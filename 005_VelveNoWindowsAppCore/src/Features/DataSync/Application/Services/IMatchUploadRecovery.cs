using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;

/// <summary>
/// Finds a match's recorded local file when upload state disagrees, and repairs the obsolete row.
/// </summary>
public interface IMatchUploadRecovery
{
    /// <summary>
    /// Returns a diagnosis even when nothing could be repaired, so the caller can show the blocker.
    /// </summary>
    Task<MatchUploadDiagnosis> DiagnoseAndRecoverAsync(Guid matchGuid, CancellationToken ct = default);
    Task RequestUploadsAsync(Guid matchGuid, IReadOnlyCollection<string> roles, CancellationToken ct = default);
}

/// <summary>
/// None means no known reason stops the upload; LocalFileMissing means the recorded file could not
/// be found locally.
/// </summary>
public enum MatchUploadBlocker
{
    None,
    Uploading,
    QuotaBlocked,
    Restarted,
    LocalFileMissing
}
