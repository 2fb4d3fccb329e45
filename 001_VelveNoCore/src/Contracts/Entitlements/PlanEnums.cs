/*
 * Plan and resolution enums; PlanId serializes by name, Resolution by display string.
 */
using System.Text.Json.Serialization;

namespace VelveNo.Core.Contracts.Entitlements;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PlanId
{
    Free = 0,
    Pro = 1,
    Elite = 2
}

[JsonConverter(typeof(ResolutionJsonConverter))]
public enum Resolution
{
    _720p = 0,
    _1080p = 1,
    _1440p = 2,
    _4K = 3,
    native = 4,
    unlimited = 5
}
