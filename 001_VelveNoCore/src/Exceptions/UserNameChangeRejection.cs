namespace VelveNo.Core.Exceptions;

/// <summary>
/// Why <c>PATCH /api/v1/users/me</c> refused a handle change. Kept apart from
/// <see cref="RegistrationRejection"/>, which is about an initial sign-up — a vocabulary and
/// a wire contract concerned with neither path.
/// </summary>
public enum UserNameChangeRejection
{
    /// <summary>
    /// A handle that fails the format rules, as distinct from NotAllowed, which covers a
    /// well-formed handle that is refused.
    /// </summary>
    InvalidFormat,
    NotAllowed,
    /// <summary>
    /// The requested handle equals the current one, so the change is refused rather than recorded.
    /// </summary>
    Unchanged,
    Taken,
    /// <summary>
    /// A handle change made too soon after the previous one.
    /// </summary>
    TooSoon,
    /// <summary>
    /// A handle another account holds reserved (the multi-account first-taker lock).
    /// </summary>
    Reserved,
}
