namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Why background uploads are currently held.
/// </summary>
public enum UploadHoldReason
{
    None,
    /// <summary>
    /// Uploads are held while a match records, keeping bandwidth free during capture.
    /// </summary>
    MatchRecording
}
