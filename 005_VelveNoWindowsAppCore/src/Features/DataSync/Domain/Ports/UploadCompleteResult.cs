namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Confirmation that a session upload was completed.
/// </summary>
public sealed class UploadCompleteResult
{
    /// <summary>
    /// Null when no session Id came back.
    /// </summary>
    public Guid? UploadSessionId { get; set; }
    public string BlobName { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    /// <summary>
    /// May be null.
    /// </summary>
    public string? ETag { get; set; }
}
