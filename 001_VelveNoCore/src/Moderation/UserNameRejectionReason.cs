namespace VelveNo.Core.Moderation;

/// <summary>
/// Why <see cref="UserNameModerationRules"/> refused a name: one reason per name, in the order the
/// checks run. <see cref="None"/> belongs to a valid result only.
/// </summary>
public enum UserNameRejectionReason
{
    None,
    Empty,
    TooShort,
    TooLong,
    InvalidCharacters,
    LeadingOrTrailingPunctuation,
    RepeatedPunctuation,
    ReservedOrImpersonation,
    Denylisted,
}

/// <summary>How a <see cref="DenylistEntry"/> term is matched: anywhere in the name, or as a whole word.</summary>
public enum DenylistMatchMode
{
    Substring,
    WholeWord,
}
