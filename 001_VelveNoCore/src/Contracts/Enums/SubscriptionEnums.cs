/*
 * Pending-change and subscription-status enums, serialized by name; the snake_case members spell
 * the status strings SubscriptionStatusRules uses.
 */
using System.Text.Json.Serialization;

namespace VelveNo.Core.Contracts.Enums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PendingChangeType
{
    upgrade = 0,
    downgrade = 1,
    cancellation = 2
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SubscriptionStatus
{
    active = 0,
    trialing = 1,
    past_due = 2,
    canceled = 3,
    unpaid = 4,
    incomplete = 5,
    incomplete_expired = 6,
    paused = 7,
    unknown = 8
}
