namespace VelveNo.WindowsApp.Core.Host.Gates;

/// <summary>
/// Interface for entitlement status checking
/// </summary>
public interface IEntitlementsGate
{
    /// <summary>
    /// Sets the entitlements validity status and optional expiration time
    /// </summary>
    void SetEntitlementsStatus(bool isValid, DateTimeOffset? expiresAt = null);

    /// <summary>
    /// Gets whether entitlements are valid
    /// </summary>
    bool EntitlementsOk { get; }

    /// <summary>
    /// Gets the expiration time of current entitlements
    /// </summary>
    DateTimeOffset? EntitlementsExpiresAt { get; }

    /// <summary>
    /// Gets whether entitlements are valid at the given time
    /// </summary>
    bool IsValidForStart(DateTimeOffset now);
}
