/*
 * Validation outcome whose constructor is private, so results come only from Success or Failure.
 */
namespace VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;

public sealed class ContentValidationResult
{
    public bool IsValid { get; }

    public string? FailureReason { get; }

    public ContentValidationFailureKind? FailureKind { get; }

    public IReadOnlyList<string>? Violations { get; }

    private ContentValidationResult(
        bool isValid,
        string? failureReason = null,
        ContentValidationFailureKind? failureKind = null,
        IReadOnlyList<string>? violations = null)
    {
        IsValid = isValid;
        FailureReason = failureReason;
        FailureKind = failureKind;
        Violations = violations;
    }

    public static ContentValidationResult Success() => new(true);

    /// <summary>
    /// Violations becomes the params array, which is empty rather than null when none are passed;
    /// Success leaves Violations, reason and kind null.
    /// </summary>
    public static ContentValidationResult Failure(
        string reason,
        ContentValidationFailureKind kind,
        params string[] violations) =>
        new(false, reason, kind, violations);
}
