using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// A match file that has not been uploaded yet.
/// </summary>
public sealed record UnuploadedMatchFile(
    Guid MatchGuid,
    string Role,
    string LocalPath,
    long SizeBytes,
    string Checksum);

/// <summary>
/// Scope of a sync repository call: the persisted (server) user id plus the
/// offline-session flags that accompany it.
/// </summary>
/// <remarks>
/// <para>A record so equality is value-based.</para>
/// </remarks>
public sealed record SyncOwner(
    int LocalUserId,
    Guid UserGuid,
    bool IsOfflineSession = false,
    string? FirebaseUid = null);

/// <summary>
/// The upload allowance: how many part uploads may proceed in parallel right now.
/// <c>0</c> is a hold.
/// </summary>
public readonly record struct UploadAllowance(
    int MaxParallelParts,
    UploadHoldReason HoldReason)
{
    /// <summary>
    /// A hold is exactly zero parallel parts; any positive count, even one, lets uploads proceed.
    /// </summary>
    public bool IsHeld => MaxParallelParts == 0;

    /// <summary>
    /// One part at a time with no hold reason, the allowance to use when no pacing applies.
    /// </summary>
    public static UploadAllowance Unpaced => new(1, UploadHoldReason.None);
}

/// <summary>
/// Raised when the server rejects a part upload with a normal response (4xx)
/// rather than a transport failure. Carries the HTTP status code.
/// </summary>
public sealed class UploadRejectedException : Exception
{
    /// <summary>
    /// The HTTP status the server returned, so callers can tell one rejection from another.
    /// </summary>
    public int StatusCode { get; }

    public UploadRejectedException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}

/// <summary>
/// Raised when a finished blob disagrees with its manifest midway through an
/// upload.
/// </summary>
public sealed class BlobIntegrityException : Exception
{
    /// <summary>
    /// Carries only a message; the caller decides whether the upload restarts or stops.
    /// </summary>
    public BlobIntegrityException(string message) : base(message) { }
}
