namespace VelveNo.Core.Exceptions;

/// <summary>
/// The registration request was well-formed but invalid as a registration (unusable email, handle failing handle
/// validation, or a consent form missing a required flag or version); <see cref="Reason"/> is the discriminant the
/// transport boundary (ApiRoutes) maps to its wire error.
/// </summary>
public sealed class RegistrationValidationException : InvalidOperationException
{
    /// <summary>
    /// Callers branch on this value, not on the message, which is free text.
    /// </summary>
    public RegistrationRejection Reason { get; }

    /// <summary>
    /// The message is passed through unchanged, so this type adds no wording of its own to the
    /// caller's text.
    /// </summary>
    public RegistrationValidationException(RegistrationRejection reason, string message)
        : base(message)
    {
        Reason = reason;
    }
}
