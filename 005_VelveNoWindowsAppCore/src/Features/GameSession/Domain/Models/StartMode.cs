namespace VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models;

/// <summary>
/// Indicates how a game session was started.
/// </summary>
public enum StartMode
{
    /// <summary>
    /// Automatic is 0 and so the default start mode.
    /// </summary>
    Automatic = 0,
    Manual = 1
}
