using System;

namespace VelveNo.Core.Exceptions;

/// <summary>
/// A name change that can be refused on account policy - the 8-week cooldown era
/// (<see cref="UserNameChangeGate"/>) or the multi-account name change
/// (the first-taker lock). The transport boundary (ApiRoutes) maps
/// the typed reason to its wire error (409 for the two conflict kinds, 429 for the
/// cooldown), not the message.
/// </summary>
public sealed class UserNameChangeRejectedException : InvalidOperationException
{
    /// <summary>
    /// Why the change was refused - the typed discriminant the transport boundary
    /// maps from.
    /// </summary>
    public UserNameChangeRejection Reason { get; }

    /// <summary>
    /// The next moment the caller could successfully retry, for the cooldown
    /// reason only (surfaced as the backend error's next-available timestamp);
    /// null for the conflict kinds, which no elapsed time resolves.
    /// </summary>
    public DateTime? NextChangeAllowedAtUtc { get; }

    /// <summary>
    /// True when the rejection reason is an attempt to take a name that is
    /// already taken or already reserved by another account, and false for
    /// policy refusals (conflicts map to 409, everything else to 429).
    /// </summary>
    public bool IsConflict =>
        Reason is UserNameChangeRejection.Taken or UserNameChangeRejection.Reserved;

    /// <summary>
    /// The retry time defaults to null, so a conflict rejection is built without one. The
    /// constructor does not check that reason and timestamp agree.
    /// </summary>
    public UserNameChangeRejectedException(
        UserNameChangeRejection reason,
        string message,
        DateTime? nextChangeAllowedAtUtc = null)
        : base(message)
    {
        // IsConflict is derived from Reason each time it is read, so it can never disagree with
        // the stored reason.
        Reason = reason;
        NextChangeAllowedAtUtc = nextChangeAllowedAtUtc;
    }
}
