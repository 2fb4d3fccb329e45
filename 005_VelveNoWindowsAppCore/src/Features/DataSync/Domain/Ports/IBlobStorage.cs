using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Port for uploading a match file to cloud storage.
/// </summary>
public interface IBlobStorage
{
    /// <summary>
    /// knownSha256 lets the caller pass an already computed hash; keepInLibrary is forwarded to the
    /// backend session.
    /// </summary>
    Task<UploadOutcome> UploadAsync(string filePath, Guid matchGuid, string role, bool keepInLibrary, IProgress<UploadProgress>? progress, CancellationToken ct, string? knownSha256 = null);
}
