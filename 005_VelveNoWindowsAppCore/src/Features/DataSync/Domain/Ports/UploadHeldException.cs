namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Thrown when an upload stopped mid-transfer with parts still unsent.
/// </summary>
public sealed class UploadHeldException : Exception
{
    public UploadHeldException(int partsSent, int totalParts)
        : base($"Upload held after {partsSent} of {totalParts} part(s)")
    {
        PartsSent = partsSent;
        TotalParts = totalParts;
    }

    /// <summary>
    /// Count of parts that went through before the stop; together with TotalParts it shows how far
    /// the upload got.
    /// </summary>
    public int PartsSent { get; }
    public int TotalParts { get; }
}
