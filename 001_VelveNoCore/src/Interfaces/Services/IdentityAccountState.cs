using System;

namespace VelveNo.Core.Interfaces.Services;

/// <summary>The account's capability-bearing state, as the control plane sees it.</summary>
/// <remarks>
/// An account that does not exist, or one that is disabled, must NOT read as enabled: it
/// invalidates every session it is asked about.
/// </remarks>
public sealed record IdentityAccountState(bool Exists, bool Disabled, DateTimeOffset? SessionsValidAfterUtc, string? Email = null)
{
    /// <summary>The state of an absent account — invalidates everything it is asked about.</summary>
    public static IdentityAccountState NotFound { get; } = new(Exists: false, Disabled: false, SessionsValidAfterUtc: null);

    /// <summary>
    /// Whether this state invalidates a session authorised at <paramref name="authorizedAtUtc"/>.
    /// </summary>
    /// <remarks>
    /// A missing or disabled account invalidates every session. Otherwise a session is invalid
    /// only when it was authorised before the account's sessions-valid-after boundary. Both sides
    /// are compared with <c>ToUnixTimeSeconds</c>, which truncates them identically.
    /// </remarks>
    public bool Invalidates(DateTime authorizedAtUtc)
        => !Exists
        || Disabled
        || (SessionsValidAfterUtc is { } boundary
            && new DateTimeOffset(DateTime.SpecifyKind(authorizedAtUtc, DateTimeKind.Utc)).ToUnixTimeSeconds()
               < boundary.ToUnixTimeSeconds());
}

/// <summary>
/// Thrown when a sign-up or a sign-in link would put a second account on an email another account
/// holds.
/// </summary>
public sealed class IdentityEmailTakenException : Exception
{
    /// <summary>
    /// Takes no arguments, so the message is always this fixed text; it carries no detail about
    /// which email or account clashed.
    /// </summary>
    public IdentityEmailTakenException() : base("Another sign-in account uses that email address.") { }
}
