namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Thrown when uploaded bytes failed integrity verification.
/// </summary>
public sealed class UploadIntegrityException : Exception
{
    /// <summary>
    /// Derives directly from Exception, so InvalidOperationException handlers do not catch it.
    /// </summary>
    public UploadIntegrityException(string message) : base(message)
    {
    }
}
