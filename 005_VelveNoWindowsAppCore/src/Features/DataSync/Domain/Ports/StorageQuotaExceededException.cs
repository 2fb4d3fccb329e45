namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Thrown when the server rejects an upload due to storage limits.
/// </summary>
public sealed class StorageQuotaExceededException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, the same type QuotaApiClient throws on a 404, so
    /// broad handlers cannot tell the two apart.
    /// </summary>
    public StorageQuotaExceededException(string message) : base(message)
    {
    }
}
