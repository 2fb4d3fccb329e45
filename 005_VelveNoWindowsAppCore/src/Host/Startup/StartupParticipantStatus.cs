namespace VelveNo.WindowsApp.Core.Host.Startup;

/// <summary>
/// Represents the current status of a single startup participant with timing information.
/// </summary>
public sealed class StartupParticipantStatus
{
    /// <summary>
    /// Name of the participant.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Stage this participant belongs to.
    /// </summary>
    public required StartupStages Stage { get; init; }

    /// <summary>
    /// Priority within the stage (lower runs first).
    /// </summary>
    public required int Priority { get; init; }

    /// <summary>
    /// Current state of the participant.
    /// </summary>
    public ParticipantState State { get; set; } = ParticipantState.Pending;

    /// <summary>
    /// When startup began for this participant.
    /// </summary>
    public DateTimeOffset StartTime { get; set; }

    /// <summary>
    /// Duration of startup (if completed).
    /// </summary>
    public TimeSpan? StartDuration { get; set; }

    /// <summary>
    /// Duration of shutdown (if completed).
    /// </summary>
    public TimeSpan? StopDuration { get; set; }

    /// <summary>
    /// Error message if startup/shutdown failed.
    /// </summary>
    public string? Error { get; set; }
}
