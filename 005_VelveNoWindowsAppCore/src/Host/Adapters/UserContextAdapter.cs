using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Host.Adapters;

/// <summary>
/// Adapts IAgentGate to IUserContext interface
/// </summary>
public sealed class UserContextAdapter : IUserContext
{
    private readonly IAgentGate _agentGate;
    private readonly IIdentityContext? _identity;

    public UserContextAdapter(IAgentGate agentGate, IIdentityContext? identity = null)
    {
        _agentGate = agentGate ?? throw new ArgumentNullException(nameof(agentGate));
        _identity = identity;
    }

    /// <summary>
    /// The gate's UserId always wins; the cached identity's uid is used only when the gate has
    /// none.
    /// </summary>
    public string? UserId => _agentGate.UserId ?? OfflineSessionUserId();

    /// <summary>
    /// Authentication comes from the gate alone, so an offline session can report a UserId while
    /// IsAuthenticated is false.
    /// </summary>
    public bool IsAuthenticated => _agentGate.IsAuthenticated;

    /// <summary>
    /// Attribution for recordings made under a fallback session, so they stay attributed to the
    /// account that earned them. Only used when the gate has no UserId; a gate UserId keeps precedence.
    /// </summary>
    private string? OfflineSessionUserId()
    {
        var identity = _identity;
        // Only a cached sign-in in an offline session qualifies, never a full sign-in and never a
        // signed-out state.
        if (identity is null
            || identity.SessionMode != SessionMode.OfflineSession
            || identity.IdentityState != IdentityState.SignedIn_Cached)
        {
            return null;
        }

        // The null-forgiving operator relies on the null check above against the same field, which
        // is readonly.
        return _identity!.FirebaseUid;
    }
}
