namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>
/// Why a recording stopped; carried by the stop call and the RecordingStopped event.
/// </summary>
public enum StopReason
{
    MatchEnded,
    Shutdown,
    GameSessionEnded,
    EncoderFailure,
    UserCancelledAndDiscard,
    FalseStartDiscarded,
    User,
    Normal,
    Error,
}
