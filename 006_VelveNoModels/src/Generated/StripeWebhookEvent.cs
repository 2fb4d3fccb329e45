/*
 * Tracks one received Stripe webhook event by its Stripe id and type, with receive and process
 * times, failure count, last error and status.
 */
using System;

namespace VelveNo.Models.Generated;

public partial class StripeWebhookEvent
{
    public string StripeEventId { get; set; } = null!;

    public string EventType { get; set; } = null!;

    public DateTime ReceivedAtUtc { get; set; }

    public DateTime? ProcessedAtUtc { get; set; }

    public int FailureCount { get; set; }

    public string? LastError { get; set; }

    public string Status { get; set; } = null!;
}
