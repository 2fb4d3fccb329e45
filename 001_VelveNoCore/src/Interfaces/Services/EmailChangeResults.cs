namespace VelveNo.Core.Interfaces.Services;

/// <summary>Outcome of asking for an email change.</summary>
public sealed record EmailChangeRequestResult(EmailChangeRequestOutcome Outcome, PendingEmailChangeInfo? Pending = null);

/// <summary>Outcome of presenting an email-change verification token.</summary>
public sealed record EmailChangeConfirmResult(EmailChangeConfirmOutcome Outcome, string? Email = null);
