namespace VelveNo.WindowsApp.Core.Host.Startup;

/// <summary>
/// Lifecycle state of a single startup participant, recorded as it moves through
/// its stage. Read by <see cref="StartupHealthTracker"/> to derive overall startup
/// health, and by the status snapshot served to the WPF.
/// </summary>
public enum ParticipantState
{
    /// <summary>
    /// Stored as integers in the status snapshot, so the existing values must keep their numbers.
    /// </summary>
    NotStarted = 0,
    /// <summary>A status recorded before its participant started.</summary>
    Pending = NotStarted,
    Starting = 1,
    Started = 2,
    WaitingForReady = 3,
    Ready = 4,
    Stopping = 5,
    Stopped = 6,
    Failed = 7,

    /// <summary>
    /// <see cref="IStartupParticipantWithReadiness.WaitForReadyAsync"/> did not return
    /// within the bounded readiness window. The stage that awaits the participant
    /// fails (rather than silently skipping its barrier) so the wedge is visible.
    /// </summary>
    TimedOut = 8,

    /// <summary>Stop threw; the lifecycle logs it and continues stopping other participants.</summary>
    StopFailed = 9,
}
