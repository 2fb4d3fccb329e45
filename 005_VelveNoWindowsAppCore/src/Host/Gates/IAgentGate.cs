namespace VelveNo.WindowsApp.Core.Host.Gates;

/// <summary>
/// Combined agent gate interface that implements all gate functionality
/// </summary>
public interface IAgentGate : IAuthGate, IUpdateGate, IEntitlementsGate
{
    /// <summary>
    /// IsOpen is the combined result of the update, auth and entitlements conditions; StateChanged
    /// reports changes to it.
    /// </summary>
    bool UpdateOk { get; }
    bool AuthOk { get; }
    bool IsOpen { get; }

    event Action<bool>? StateChanged;
    void UpdateAuthStatus(bool isAuthenticated);
    void UpdateVersionStatus(bool isLatest);
    void UpdateEntitlementsStatus(bool isValid);

    bool HasValidEntitlements { get; }
}
