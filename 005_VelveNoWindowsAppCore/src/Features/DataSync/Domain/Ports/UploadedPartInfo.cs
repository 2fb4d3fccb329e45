namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// A successfully uploaded block part with its ETag.
/// </summary>
public sealed class UploadedPartInfo
{
    public int PartNumber { get; set; }
    /// <summary>
    /// Defaults to empty rather than null.
    /// </summary>
    public string ETag { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
}
