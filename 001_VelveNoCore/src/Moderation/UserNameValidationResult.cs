namespace VelveNo.Core.Moderation;

/// <summary>
/// Immutable. A valid result always has Reason None and a null RuleId, and an invalid result can
/// never carry None.
/// </summary>
public sealed class UserNameValidationResult
{
    public bool IsValid { get; }
    public UserNameRejectionReason Reason { get; }
    /// <summary>The specific stored term (reserved-name or denylist term) that matched, when the rejection reason is <see cref="UserNameRejectionReason.ReservedOrImpersonation"/> or <see cref="UserNameRejectionReason.Denylisted"/>. Null otherwise — it's a static rule identifier, not user input, so it is safe to use as a log discriminator.</summary>
    public string? RuleId { get; }

    private UserNameValidationResult(bool isValid, UserNameRejectionReason reason, string? ruleId)
    {
        IsValid = isValid;
        Reason = reason;
        RuleId = ruleId;
    }

    public static UserNameValidationResult Valid() => new(true, UserNameRejectionReason.None, null);

    public static UserNameValidationResult Invalid(UserNameRejectionReason reason, string? ruleId = null)
    {
        // This guard is what keeps IsValid false from ever pairing with Reason None.
        if (reason == UserNameRejectionReason.None)
            throw new ArgumentException("An invalid result requires a non-None reason.", nameof(reason));

        return new UserNameValidationResult(false, reason, ruleId);
    }
}
