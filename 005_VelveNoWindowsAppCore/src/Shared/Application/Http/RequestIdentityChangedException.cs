namespace VelveNo.WindowsApp.Core.Shared.Application.Http;

/// <summary>
/// Thrown when the signed-in account's token belongs to another identity than the one the
/// request was bound to (<see cref="RequestIdentity.Bind"/>); the request is not sent.
/// </summary>
public sealed class RequestIdentityChangedException : Exception
{
    public RequestIdentityChangedException(string message)
        : base(message)
    {
    }
}
