using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application;

/// <summary>
/// Contract for durable storage of in-progress manual multipart upload sessions.
/// </summary>
public interface IUploadSessionStore
{
    /// <summary>
    /// Keyed by match and role, so each file of a match keeps its own multipart session.
    /// </summary>
    UploadSessionRecord? TryGet(Guid matchGuid, string role);
    void Save(UploadSessionRecord record);
    /// <summary>
    /// Removing after completion or abort keeps a later upload from resuming a finished session.
    /// </summary>
    void Remove(Guid matchGuid, string role);
}
