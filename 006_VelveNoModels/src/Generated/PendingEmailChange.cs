/*
 * A user's request to switch to a new email address. It keeps a hash of the confirmation token and
 * the times of creation, authorization, expiry, confirmation and revocation.
 */
using System;

namespace VelveNo.Models.Generated;

public partial class PendingEmailChange
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public string NewEmail { get; set; } = null!;

    public string TokenHash { get; set; } = null!;

    public DateTime CreatedAtUtc { get; set; }

    public DateTime AuthorizedAtUtc { get; set; }

    public DateTime ExpiresAtUtc { get; set; }

    public DateTime? ConfirmedAtUtc { get; set; }

    public DateTime? RevokedAtUtc { get; set; }
}
