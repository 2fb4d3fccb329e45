using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// One notification e-mail.
/// </summary>
public sealed record EmailMessage(
    string To,
    string Subject,
    string PlainTextBody,
    string? HtmlBody = null,
    string? ReplyTo = null);

/// <summary>Result of pushing one message through the configured transport.</summary>
public sealed record EmailSendResult(bool Success, string? Error = null)
{
    /// <summary>
    /// Success carries no error text; Error is set only through Failed.
    /// </summary>
    public static EmailSendResult Ok() => new(true);
    /// <summary>
    /// The error string is passed through as given, so callers that need a non-empty reason must
    /// supply one.
    /// </summary>
    public static EmailSendResult Failed(string error) => new(false, error);
}

/// <summary>
/// Outcome of a signup request, with a message and the stored signup, if any.
/// </summary>
public sealed record EmailSignupResult(EmailSignupOutcome Outcome, string Message, EmailSignup? Signup = null);
