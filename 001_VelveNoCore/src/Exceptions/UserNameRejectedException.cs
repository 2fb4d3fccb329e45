using VelveNo.Core.Moderation;

namespace VelveNo.Core.Exceptions;

/// <summary>
/// Raised when a registration request's chosen name is rejected by moderation - the transport boundary
/// (VelveNo.Api's HTTP adapter) reads <see cref="Reason"/> to map it to its wire error
/// (<c>ApiErrorResponseFactory.NameUnavailable</c>) rather than parsing the message.
/// </summary>
public sealed class UserNameRejectedException : InvalidOperationException
{
    /// <summary>
    /// The mapping reads this typed reason, so rewording the message cannot change the wire error.
    /// </summary>
    public UserNameRejectionReason Reason { get; }

    /// <summary>
    /// The message is free text for logs; the reason alone selects the response.
    /// </summary>
    public UserNameRejectedException(UserNameRejectionReason reason, string message) : base(message)
    {
        Reason = reason;
    }
}
