namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// A pending email-change request that has not yet been confirmed.
/// </summary>
/// <param name="NewEmail">
/// The still-pending address the user has asked to switch to.
/// </param>
/// <param name="ExpiresAtUtc">
/// UTC instant after which the pending request can no longer be confirmed.
/// </param>
public sealed record PendingEmailChangeInfo(
    string NewEmail,
    DateTime ExpiresAtUtc);
