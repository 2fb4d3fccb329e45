/*
 * Tracks one email send for a user through a provider. It keeps a message key, a kind, an optional
 * variant, and provider subscriber and sequence ids. A state string sits alongside times for due,
 * expiry, claim, last check and completion, plus a failure code.
 */
using System;

namespace VelveNo.Models.Generated;

public sealed class EmailDelivery
{
    /// <summary>
    /// Each new instance gets a fresh GUID, so Id is already set before anything saves it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public int UserId { get; set; }

    public Guid? LifecycleEventId { get; set; }

    public Guid? ActivationEpisodeId { get; set; }

    public string MessageKey { get; set; } = string.Empty;

    public string Kind { get; set; } = string.Empty;

    public string? Variant { get; set; }

    public string Provider { get; set; } = "acs";

    public long? ProviderSubscriberId { get; set; }

    public long? ProviderSequenceId { get; set; }

    /// <summary>
    /// New deliveries start in the "pending" state, and Provider starts as "acs".
    /// </summary>
    public string State { get; set; } = "pending";

    public DateTime CreatedAtUtc { get; set; }

    public DateTime DueAtUtc { get; set; }

    public DateTime ExpiresAtUtc { get; set; }

    public DateTime? ClaimedAtUtc { get; set; }

    public DateTime? LastCheckedAtUtc { get; set; }

    public DateTime? CompletedAtUtc { get; set; }

    public string? FailureCode { get; set; }
}
