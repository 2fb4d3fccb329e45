using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// PUTs bytes to a presigned URL — the only call in the upload path that talks to
/// storage directly. Everything beyond it routes through our own API (contract
/// §8.1). The production binding returns the part ETag; the contract only defines
/// its shape for multipart, so single-shot ignores it.
/// </summary>
public interface IUploadGateway
{
    /// <summary>Returns the ETag the storage edge reports, or null when the response carries none.</summary>
    Task<string?> PutAsync(Uri presignedUrl, string? contentType, Stream content, long length, CancellationToken ct);
}
