/*
 * Holds the current entitlement caps and their expiry, and accepts JWS envelopes for a given user.
 * It signals cap changes through Updated and answers whether recording may start at a given time.
 */
using VelveNo.Policies;

namespace VelveNo.WindowsApp.Core.Features.Settings.Application;

public interface IEntitlementsProvider
{
    EntitlementCaps Current { get; }
    DateTimeOffset ExpiresAt { get; }
    event Action<EntitlementCaps>? Updated;
    bool TryApplyEnvelope(string jws, string currentUserId, out string? error);
    bool IsValidForStart(DateTimeOffset now);
    Task<EntitlementCaps> GetCurrentCapsAsync(string userId);
    Task UpdateEntitlementsAsync(string userId, string jwsEnvelope);
    Task<EntitlementsInfo> GetEntitlementsInfoAsync(string userId);
}
