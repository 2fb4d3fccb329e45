namespace VelveNo.Core.Contracts.Valorant;

/// <summary>
/// What the link-status endpoint tells the desktop about the account's current link.
/// </summary>
/// <remarks>
/// It carries no token material — presence, expiry and scope are everything the UI needs.
/// </remarks>
public sealed class ValorantLinkStatusDto
{
    /// <summary>True when the account holds a link that is neither absent, expired nor revoked.</summary>
    public bool IsLinked { get; set; }

    /// <summary>
    /// True when only a fresh browser consent can recover the link.
    /// </summary>
    public bool RequiresRelink { get; set; }

    /// <summary>True when the link has been revoked.</summary>
    public bool IsRevoked { get; set; }

    /// <summary>
    /// These identity fields may be null when the account is not linked.
    /// </summary>
    public string? RiotPuuid { get; set; }
    public string? GameName { get; set; }
    public string? TagLine { get; set; }
    public string? Region { get; set; }

    /// <summary>The scopes actually granted.</summary>
    public string? Scope { get; set; }

    /// <summary>
    /// Timestamps are UTC, as their names state; null means the event has not happened.
    /// </summary>
    public DateTime? ExpiresAtUtc { get; set; }
    public DateTime? LinkedAtUtc { get; set; }
    public DateTime? LastRefreshedAtUtc { get; set; }

    /// <summary>The most recent failure worth surfacing, if any.</summary>
    public string? LastError { get; set; }
    /// <summary>
    /// Pairs with LastError and is null when there is no error to show.
    /// </summary>
    public DateTime? LastErrorAtUtc { get; set; }
}
