/*
 * Declares asynchronous quota queries keyed by user GUID: storage and ML quota records, plus
 * yes/no upload and analysis checks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using VelveNo.Models.DTO;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Port for checking remote quota status.
/// </summary>
public interface IQuotaApiClient
{
    /// <summary>
    /// Nullable results allow for no quota record being returned.
    /// </summary>
    Task<StorageQuotaDto?> GetStorageQuotaAsync(Guid userGuid, CancellationToken ct = default);
    Task<MLQuotaDto?> GetMLQuotaAsync(Guid userGuid, CancellationToken ct = default);
    Task<bool> CanUploadAsync(Guid userGuid, long fileSizeBytes, CancellationToken ct = default);
    Task<bool> CanAnalyzeAsync(Guid userGuid, CancellationToken ct = default);
}
