using VelveNo.WindowsApp.Core.Features.SyncStorage.Interfaces;

namespace VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;

/// <summary>
/// Durable record of sign-outs that happened while offline. Cached identity must
/// survive offline restart (server-side sessions still reference the old
/// credential, and queued artifacts still carry it in their envelope headers),
/// so a local sign-out that could not notify the server cannot erase it — the
/// user would otherwise look signed out while keeping an account that remote
/// sign-out/revocation could never reach. The ledger bridges that gap: every
/// sign-out appends an entry (also for identities with no usable prior session),
/// and any later identity upgrade — or restart while online — drains those
/// entries exactly once (<see cref="IOfflineRevocationLedger.ApplyAsync"/>).
/// </summary>
public interface IOfflineRevocationLedger
{
    /// <summary>True when sign-outs are recorded that have not been applied yet.</summary>
    bool HasPending { get; }

    /// <summary>Appends one sign-out entry (identity may be empty for a never-authenticated sign-out).</summary>
    void Record(string firebaseUid, DateTimeOffset signedOutAtUtc);

    /// <summary>
    /// Applies every recorded sign-out: clears active LocalUser rows for the
    /// recorded identities, then drains the ledger. Idempotent; crash-safe
    /// (rows clear before the ledger is drained).
    /// </summary>
    /// <param name="users">Local user repository the recorded identities are cleared from.</param>
    /// <param name="ct">Cancellation token for the drain.</param>
    Task ApplyAsync(ILocalUserRepository users, CancellationToken ct = default);
}
