namespace VelveNo.Core.Contracts.Users;

/// <summary>
/// One durable login session as shown in the Devices & sessions list, and
/// returned after a login, token refresh or 2FA confirmation to identify the
/// session that was just started or rotated.
/// </summary>
public class UserSessionDto
{
    /// <summary>
    /// Rows are keyed by this id, which is the value used to revoke the session.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// The client surface this session was issued to.
    /// </summary>
    public string Surface { get; set; } = string.Empty;

    public string? DeviceName { get; set; }

    public string? Os { get; set; }

    public string? Browser { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime LastActiveAtUtc { get; set; }

    /// <summary>
    /// What revoking this row does. Today that is the whole session family.
    /// </summary>
    public string RevocationScope { get; set; } = "session";

    /// <summary>
    /// True only for the session that made the list request, so the client can mark it and warn
    /// before revoking itself.
    /// </summary>
    public bool IsCurrent { get; set; }
}

public class SessionListResponse
{
    public List<UserSessionDto> Sessions { get; set; } = new();
}
