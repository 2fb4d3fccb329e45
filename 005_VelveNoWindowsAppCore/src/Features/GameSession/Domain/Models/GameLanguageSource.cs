namespace VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models;

/// <summary>
/// Identifies which launcher provided game-specific language hints.
/// </summary>
public enum GameLanguageSource
{
    /// <summary>
    /// Unknown is 0 so an unset value defaults to no launcher.
    /// </summary>
    Unknown = 0,
    Steam = 1,
    BattleNet = 2
}
