namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Result of a successful upload attempt.
/// </summary>
public sealed record UploadOutcome(
    string BlobName,
    string Sha256,
    long SizeBytes,
    Guid? UploadSessionId = null);
