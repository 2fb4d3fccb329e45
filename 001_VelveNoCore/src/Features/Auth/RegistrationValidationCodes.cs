namespace VelveNo.Core.Features.Auth;

/// <summary>
/// The wire code for a refused email/password sign-up — the problem-details component
/// the frontend switches on, and therefore part of the contract, not a convenience.
///
/// <para>Deliberately NOT <c>user_name_taken</c>. That value is reserved for Firebase's
/// <c>SteamIdentity</c> handle minting, which races a just-claimed handle candidate; the
/// frontend consumes it as that signal, so reusing it for a form-validation rejection
/// would retry a mint that would fail for a different reason.</para>
/// </summary>
public static class RegistrationValidationCodes
{
    /// <summary>
    /// One shared code for every registration refusal. The specific reason travels alongside it as
    /// a RegistrationRejection.
    /// </summary>
    public const string Code = "registration_validation";
}
