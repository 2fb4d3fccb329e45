namespace VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models;

/// <summary>
/// Identifies the lifecycle state of a game session.
/// </summary>
public enum GameSessionStatus
{
    /// <summary>
    /// Active is 0, so a default value reads as a live session.
    /// </summary>
    Active = 0,
    Ended = 1,
    Failed = 2
}
