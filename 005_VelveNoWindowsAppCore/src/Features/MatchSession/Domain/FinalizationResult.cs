namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain;

/// <summary>
/// Result record returned by
/// <see cref="IMatchFinalizationPipeline.FinalizeAsync"/>. Lets MatchSessionSaga
/// transition the journal to terminal <c>Completed</c> / <c>Failed</c> without
/// parsing exception messages.
///
/// Instances are constructed via the <see cref="Completed"/> /
/// <see cref="Failed"/> factory methods only — the primary constructor is
/// private so a non-completed result without a failure code cannot be produced.
/// </summary>
public sealed record FinalizationResult
{
    /// <summary>True when the pipeline finished without error.</summary>
    public bool IsCompleted { get; }

    /// <summary>
    /// Populated when <see cref="IsCompleted"/> is false.
    /// </summary>
    public FinalizationFailureCode? FailureCode { get; }

    /// <summary>
    /// Populated when <see cref="IsCompleted"/> is false. Documents whether the
    /// failure is transient (workers can re-enqueue) or permanent (workers
    /// transition straight to TerminalFailed).
    /// </summary>
    public bool Retryable { get; }

    /// <summary>
    /// Optional human-readable diagnostic carried alongside the structured
    /// failure code. Null on <c>Completed</c> results and on failure paths whose
    /// <see cref="FailureCode"/> alone is sufficient.
    /// </summary>
    public string? Detail { get; }

    /// <summary>
    /// Private, so every instance comes from Completed or Failed. That guarantees a failed result
    /// always has a FailureCode and a completed one has none.
    /// </summary>
    private FinalizationResult(
        bool isCompleted,
        FinalizationFailureCode? failureCode,
        bool retryable,
        string? detail)
    {
        // The properties have getters only, so a record `with` expression cannot change them and
        // the pairing of IsCompleted and FailureCode set here stays fixed.
        IsCompleted = isCompleted;
        FailureCode = failureCode;
        Retryable = retryable;
        Detail = detail;
    }

    /// <summary>Convenience factory for the success case.</summary>
    public static FinalizationResult Completed()
        => new(isCompleted: true, failureCode: null, retryable: false, detail: null);

    /// <summary>Convenience factory for the failure case. <paramref name="detail"/> is optional.</summary>
    public static FinalizationResult Failed(
        FinalizationFailureCode code,
        bool retryable,
        string? detail = null)
        => new(isCompleted: false, failureCode: code, retryable: retryable, detail: detail);
}
