namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Presigned URL for one block part of a resumable upload session.
/// </summary>
public sealed class PresignedPartUrl
{
    /// <summary>
    /// Ties this URL to the part with the same number in UploadedPartInfo.
    /// </summary>
    public int PartNumber { get; set; }
    public string Url { get; set; } = string.Empty;
}
