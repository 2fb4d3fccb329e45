/*
 * Immutable positional record holding one user's account summary, with value-based equality.
 */
namespace VelveNo.Models.DTO.Admin;

public sealed record AdminUserSummary(
    Guid UserGuid,
    string Email,
    string UserName,
    string DisplayName,
    string Handle,
    string PlanId,
    bool SharingSuspended,
    DateTime CreatedAtUtc);
