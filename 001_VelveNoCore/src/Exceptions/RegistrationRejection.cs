namespace VelveNo.Core.Exceptions;

/// <summary>
/// Why an email/password sign-up was refused. Each test reads only its own field and a
/// well-formed body, so the reason is as enumerable as the fields — and it is the enumeration
/// that lets a form word itself. <c>UserNameTaken</c> and <c>DisplayNameTaken</c> are kept apart
/// because a merged <c>UserConflict</c> here deferred the taken-name copy forever.
/// </summary>
public enum RegistrationRejection
{
    /// <summary>
    /// The member order carries no meaning in the code shown. Add new reasons without assuming
    /// positions, because any consumer that casts to int would shift.
    /// </summary>
    AgeNotConfirmed,
    UserNameNotAllowed,
    DisplayNameNotAllowed,
    UserNameTaken,
}
