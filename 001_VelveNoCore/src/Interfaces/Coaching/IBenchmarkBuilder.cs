using VelveNo.Core.Features.Coaching.Compute;

namespace VelveNo.Core.Interfaces.Coaching;

/// <summary>
/// ShareCleanupPending means the clip itself is gone but its published share still needs removal.
/// </summary>
public enum ClipDeleteResult
{
    NotFound = 0,
    Deleted = 1,
    ShareCleanupPending = 2
}

/// <summary>
/// Builds the observed-benchmark table for one (game, season). <see cref="Build"/> is the
/// deterministic math core.
/// </summary>
public interface IBenchmarkBuilder
{
    /// <summary>
    /// Deterministic: the same input always yields the same benchmark table, so rebuilds are
    /// repeatable.
    /// </summary>
    BenchmarkBuildResult Build(BenchmarkBuildInput input);
}

/// <summary>Benchmark-build run-row statuses.</summary>
public static class BenchmarkBuildRunStatus
{
    /// <summary>
    /// Stored as strings on the run row, so renaming a value breaks matching against existing rows.
    /// </summary>
    public const string Running = "Running";
    public const string Succeeded = "Succeeded";
    public const string Failed = "Failed";
}
