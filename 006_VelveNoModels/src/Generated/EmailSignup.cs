/*
 * Stores one email signup: its source, status, unsubscribe token, consent time and IP, signup
 * page, UTM fields and an optional link to a user.
 */
using System;

namespace VelveNo.Models.Generated;

public class EmailSignup
{
    public int Id { get; set; }

    public string Email { get; set; } = null!;

    public int? UserId { get; set; }

    public string Source { get; set; } = null!;

    public string Status { get; set; } = null!;

    public Guid UnsubscribeToken { get; set; }

    public DateTime ConsentTimestampUtc { get; set; }

    public string? ConsentIpAddress { get; set; }

    public DateTime? UnsubscribedAtUtc { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    public string? SignupPageUrl { get; set; }

    public string? UtmSource { get; set; }

    public string? UtmMedium { get; set; }

    public string? UtmCampaign { get; set; }

    /// <summary>
    /// The Kit fields hold sync bookkeeping for this signup: a subscriber id, synced status and
    /// time, an attempt count, the last error and the next attempt time.
    /// </summary>
    public long? KitSubscriberId { get; set; }

    public string? KitSyncedStatus { get; set; }

    public DateTime? KitSyncedAtUtc { get; set; }

    public int KitSyncAttempts { get; set; }

    public string? KitLastError { get; set; }

    public DateTime? KitNextAttemptUtc { get; set; }

    /// <summary>
    /// User is nullable because UserId is, so a signup need not belong to any user.
    /// </summary>
    public virtual User? User { get; set; }
}
