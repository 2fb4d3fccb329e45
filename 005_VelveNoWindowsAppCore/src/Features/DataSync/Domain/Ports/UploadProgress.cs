namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Progress update emitted during upload.
/// </summary>
public sealed record UploadProgress(long BytesSent, long TotalBytes);
