namespace VelveNo.Core.Interfaces.Services;

/// <summary>What became of an address submitted to the launcher's signup modal.</summary>
public sealed record EmailSubmissionResult(EmailSubmissionState State, string? FailureCode = null);
