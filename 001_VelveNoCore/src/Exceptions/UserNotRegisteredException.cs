namespace VelveNo.Core.Exceptions;

/// <summary>
/// A requesting user has no VelveNo account yet, so the request can't be served until
/// registration finishes. Carries no RFC-7807 problem type: the
/// registering subject is not always the current sign-in, so a problem type's instruction to
/// route back to sign-in is wrong in the exact case the registering user himself lands here -
/// admin impersonation, where the subject just registered but the admin's own sign-in maps to no
/// account. The transport boundary (ApiRoutes) maps the type to its default 401
/// problem details unconditionally.
/// </summary>
public sealed class UserNotRegisteredException : UnauthorizedAccessException
{
    /// <summary>The stable problem-type URI.</summary>
    public const string ProblemType = "https://api.example/problems/user-not-registered";

    /// <summary>The machine-readable code on the API's problem-details body.</summary>
    public const string ProblemCode = "user_not_registered";

    /// <summary>
    /// Derives from UnauthorizedAccessException, so a handler catching that base type also catches
    /// this. The fixed message carries no user id.
    /// </summary>
    public UserNotRegisteredException()
        : base("User not found. Please complete registration first.")
    {
    }
}
