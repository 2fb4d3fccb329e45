namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Response from upload session initialization.
/// </summary>
public sealed class UploadSessionResponse
{
    public Guid? UploadSessionId { get; set; }
    public string BlobName { get; set; } = string.Empty;
    /// <summary>
    /// Mode decides which of the optional fields below are filled in.
    /// </summary>
    public string Mode { get; set; } = string.Empty; // "single" | "block"
    public string ContentType { get; set; } = string.Empty;

    // Present when Mode == "single"
    public string? PutUrl { get; set; }

    // Present when Mode == "block"
    public string? UploadId { get; set; }
    /// <summary>
    /// Null unless Mode is "block".
    /// </summary>
    public long? PartSizeBytes { get; set; }

    public DateTime ExpiresAt { get; set; }
}
