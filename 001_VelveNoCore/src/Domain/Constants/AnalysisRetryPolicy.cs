namespace VelveNo.Core.Domain.Constants;

/// <summary>
/// The one rule for when a coach may ask the same match again — shared by the API gate
/// (<c>ApiMinimal.cs</c>) and the worker (<c>AnalysisJobRunner</c>), so both reach the same verdict.
///
/// <para><b>Policy, not enforcement.</b> This does not decide <i>which replicas may claim a job</i> —
/// that is dispatch safety and lives in the SQL queue-claim contract (coaching rules #1, #2). A policy
/// lives here because tuning it is a product decision, and a product decision must be a one-line change
/// that cannot split the gate from the worker — which is exactly what a magic number in either of two
/// files would become.</para>
///
/// <para><b>Deterministic failures only.</b> Finitely many is the whole point: a match that cannot be
/// read once will not read the second time either. It simply stops being asked — and "stopping" used
/// to mean the retry gate cleared, dispatch sent the same job to the Worker, and the Worker refused it,
/// which is an infinite loop with a GPU bill. Infrastructure failures never reach the cap: they are
/// retried freely, and the wait estimate already says "worse than usual" rather than "unlucky".</para>
///
/// <para>Three, not one: a single bad upload is often partly an infrastructure failure of ours, and the
/// coach deserves a second opinion there — but not on every match it holds.</para>
/// </summary>
public static class AnalysisRetryPolicy
{
    /// <summary>
    /// Compared against deterministic failures only. At 3, a match that has failed
    /// deterministically three times is refused as permanent. The API gate and the worker both read
    /// this one constant, so changing it moves both together.
    /// </summary>
    public const int MaxDeterministicAttempts = 3;
}
