namespace VelveNo.Core.Domain.Constants;

/// <summary>
/// Persisted lifecycle states stored in <c>match_analysis.status</c>.
///
/// <para>The values are today's literals exactly — <c>varchar(20)</c>, PascalCase. Do not change a
/// value, and do not retype one: the column is free text, so a misspelt literal still compiles and
/// every filter written against it quietly matches nothing.</para>
///
/// <para>Scope is deliberately the <i>persisted</i> ones. The analysis API's query parameters and
/// response fields (<c>status=awaiting_upload</c>, <c>queue_status</c> …) are a public contract with a
/// different casing, and live where they are bound. Dispatch identifiers (<c>Game</c>,
/// <c>EventType</c>, <c>Analysis</c>) live with dispatch and have no shared vocabulary to collapse.</para>
/// </summary>
public static class MatchAnalysisStatus
{
    /// <summary>The match exists but no analysis has been asked for. Also the read-time signal for
    /// "no row exists yet" — a match with no <c>match_analysis</c> row is by definition not requested.</summary>
    public const string NotRequested = "NotRequested";

    /// <summary>
    /// Held before the Worker — the coach asked, but the match's first import is still small enough
    /// to upgrade in place. Nothing is billed or running yet.
    ///
    /// <c>QueuedAtUtc</c> is set when the hold <i>begins</i>, so that when the hold settles the job
    /// already carries the moment <i>the coach pressed Analyze</i> — the stage strip and the estimate
    /// both clock off it, and restamping it at hand-off would reset the one thing they measure.
    /// The hold deliberately occupies no queue slot: the estimate says "currently estimated", never
    /// "you are #2".
    /// </summary>
    public const string AwaitingUpload = "AwaitingUpload";

    /// <summary>In the Worker's backlog, waiting for a replica to claim it. The only status from which a
    /// run may be claimed — <c>TryTransitionQueuedToProcessingAsync</c> is the single-owner gate.</summary>
    public const string Queued = "Queued";

    /// <summary>A replica has claimed the job and is reading its replays. <c>LastHeartbeatAtUtc</c> is the
    /// only proof of life between the start and the result.</summary>
    public const string Processing = "Processing";

    /// <summary>A result is stored and the ledger is billed. Terminal. <c>ProcessedAtUtc</c> is written
    /// here and <i>only</i> here — billing, the SPA's "still analysing", and the share-render claim all
    /// key off it.</summary>
    public const string Succeeded = "Succeeded";

    /// <summary>The coach could not be given a result. Terminal. Not billed — the ledger is written on
    /// success only, so a failure never spends one of the user's allowance.</summary>
    public const string Failed = "Failed";

    /// <summary>Released before <i>any</i> compute ran, keeping the upload session's reservations alive.
    /// Terminal.
    ///
    /// <para>The only input is the reservation itself — it lapsed, or was released without binding. It
    /// is <b>not</b> a verdict on the match: re-asking afterwards makes a <i>new</i> row from a different
    /// reservation, so a permanent match-keyed marker would block a legitimate request. Distinct from
    /// <see cref="Failed"/>, which is about a job <i>once it has a result slot</i>. A round cut short
    /// <i>after</i> the work began is <see cref="Failed"/>, and that is the right word: something ran.
    /// </para></summary>
    public const string Abandoned = "Abandoned";
}
