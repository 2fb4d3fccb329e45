namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// Outcome of checking image bytes against content-moderation rules.
/// A result is either <see cref="IsApproved"/> (with <see cref="Reason"/> =
/// <see cref="AvatarImageRejectionReason.None"/> and a null
/// <see cref="Detail"/>) or a rejection (with a non-None <see cref="Reason"/>
/// and, optionally, a human-readable <see cref="Detail"/>).
/// </summary>
public sealed class AvatarImageModerationResult
{
    /// <summary>
    /// True when the supplied bytes passed moderation.
    /// </summary>
    public bool IsApproved { get; }

    /// <summary>
    /// Why the image was rejected, or
    /// <see cref="AvatarImageRejectionReason.None"/> when approved.
    /// </summary>
    public AvatarImageRejectionReason Reason { get; }

    /// <summary>
    /// An optional human-readable explanation of a rejection.
    /// Always null for an approved result.
    /// </summary>
    public string? Detail { get; }

    /// <summary>
    /// Private so results come only from Approved or Rejected, which keep IsApproved and Reason
    /// consistent.
    /// </summary>
    private AvatarImageModerationResult(
        bool isApproved,
        AvatarImageRejectionReason reason,
        string? detail)
    {
        IsApproved = isApproved;
        Reason = reason;
        Detail = detail;
    }

    /// <summary>
    /// Creates an approved (passing) moderation result. <see cref="Reason"/>
    /// is <see cref="AvatarImageRejectionReason.None"/> and
    /// <see cref="Detail"/> is null.
    /// </summary>
    public static AvatarImageModerationResult Approved() =>
        new(isApproved: true, AvatarImageRejectionReason.None, detail: null);

    /// <summary>
    /// Creates a rejected moderation result recording <paramref name="reason"/>
    /// and an optional human-readable <paramref name="detail"/>.
    /// </summary>
    /// <param name="reason">
    /// The (non-None) reason the image was rejected.
    /// </param>
    /// <param name="detail">
    /// Optional free-text description; may be null.
    /// </param>
    public static AvatarImageModerationResult Rejected(AvatarImageRejectionReason reason, string? detail = null)
    {
        // A rejection with None would read as approved by Reason yet false by IsApproved, so it is
        // refused here.
        if (reason == AvatarImageRejectionReason.None)
        {
            throw new ArgumentException("A rejected result requires a non-None reason.", nameof(reason));
        }

        // Detail is passed through as given and may be null for a rejection.
        return new(isApproved: false, reason, detail);
    }
}
