namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Thrown when an upload should be abandoned because the user no longer wants it.
/// </summary>
public sealed class UploadNotWantedException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so handlers for that type also catch it unless this
    /// type is caught first.
    /// </summary>
    public UploadNotWantedException(string message) : base(message)
    {
    }
}
