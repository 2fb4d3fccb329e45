namespace VelveNo.Core.Features.Shares;

/// <summary>
/// Persisted on <c>share_renditions.status</c> and returned to the desktop client's
/// render-bundle GET. The values are the exact on-disk strings - keep them stable.
/// </summary>
public static class ShareRenditionStatus
{
    /// <summary>The API is waiting for source media to land.</summary>
    public const string Pending = "Pending";

    /// <summary>The mp4 is stored and servable on the share page.</summary>
    public const string Ready = "Ready";

    /// <summary>The render pipeline failed; the coach can retry.</summary>
    public const string Failed = "Failed";

    /// <summary>
    /// An on-disk value like the others: the rendition is being revoked. Keep the literal stable.
    /// </summary>
    public const string RevokePending = "RevokePending";
}
