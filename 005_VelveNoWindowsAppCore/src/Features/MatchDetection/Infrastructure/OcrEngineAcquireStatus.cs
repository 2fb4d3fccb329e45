namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;

/// <summary>
/// Outcome of an engine acquire attempt against the session-scoped engine gate.
/// </summary>
internal enum OcrEngineAcquireStatus
{
    /// <summary>
    /// Only Acquired grants the engine; Busy and Closed both leave the caller without one for this
    /// attempt.
    /// </summary>
    Acquired,
    Busy,
    Closed,
}
