using System.Text.Json.Serialization;

namespace VelveNo.Core.Contracts.Telemetry;

/// <summary>
/// Body for POST /telemetry/events. The only field a caller supplies is the
/// event id; unknown members are rejected.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class CheckoutSuccessViewRequest
{
    /// <summary>
    /// A missing eventId binds to Guid.Empty rather than failing, since the property is a
    /// non-nullable Guid.
    /// </summary>
    public Guid EventId { get; init; }
}
