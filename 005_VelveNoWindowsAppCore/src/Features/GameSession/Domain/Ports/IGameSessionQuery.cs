using System.Threading;
using System.Threading.Tasks;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;

/// <summary>
/// Returns the text language fixed for a session, looked up by session id.
/// </summary>
public interface IGameTextLanguageQuery
{
    VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models.GameTextLanguage GetForSession(System.Guid sessionId);
}

public interface IGameSessionQuery
{
    /// <summary>
    /// Retrieves the current game session info, or null if none exists.
    /// </summary>
    VelveNo.WindowsApp.Core.Features.GameSession.Models.GameSessionInfo? GetCurrent();

    /// <summary>
    /// Null when no session is current; callers must handle that case.
    /// </summary>
    ValueTask<GameSessionContext?> GetCurrentContextAsync(CancellationToken ct);
}
