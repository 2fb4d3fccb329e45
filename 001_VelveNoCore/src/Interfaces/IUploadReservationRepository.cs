using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces;

/// <summary>
/// Replaces the upload API's in-memory byte ledger with a
/// durable one. Persistence only — the byte arithmetic stays in the service.
/// </summary>
public interface IUploadReservationRepository
{
    /// <summary>Every unexpired reservation the user holds, across all sessions.</summary>
    Task<IReadOnlyList<UploadReservation>> GetPendingForUserAsync(int userId, DateTime nowUtc, CancellationToken ct);

    /// <summary>
    /// Scoped by user, so one user's session id never resolves for another.
    /// </summary>
    Task<UploadReservation?> FindAsync(int userId, Guid uploadSessionId, CancellationToken ct);

    /// <summary>The reservation behind an in-flight multipart upload. Exists so a caller cannot
    /// invent a <c>sessionId</c> for someone else's upload.</summary>
    Task<UploadReservation?> FindMultipartAsync(int userId, int matchId, string role, string uploadId, CancellationToken ct);

    /// <summary>
    /// The byte arithmetic stays in the service. This only persists the row it computed.
    /// </summary>
    Task AddAsync(UploadReservation reservation, CancellationToken ct);
    /// <summary>
    /// Persists the row as the service has already updated it.
    /// </summary>
    Task UpdateAsync(UploadReservation reservation, CancellationToken ct);

    /// <summary>
    /// Marks the session superseded. False if it does not exist or is not the caller's —
    /// which the endpoint reports identically, so it is never an existence oracle.
    /// </summary>
    Task<bool> ReleaseAsync(int userId, Guid uploadSessionId, CancellationToken ct);

    /// <summary>Expired-but-untouched reservations, ordered by when they expired. For the sweep.</summary>
    Task<IReadOnlyList<UploadReservation>> GetExpiredAsync(DateTime nowUtc, int limit, CancellationToken ct);
}
