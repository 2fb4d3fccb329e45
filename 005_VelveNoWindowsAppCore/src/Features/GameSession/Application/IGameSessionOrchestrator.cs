using System;
using System.Threading;
using System.Threading.Tasks;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Application;

/// <summary>
/// Port defining the lifecycle orchestration trigger surface for game sessions.
/// </summary>
public interface IGameSessionOrchestrator
{
    /// <summary>
    /// Starts a new game session with the specified native HWND, triggering policy and capture setup.
    /// </summary>
    Task<GameSessionHandle> StartAsync(string gameName, IntPtr hwnd, StartMode mode, CancellationToken ct);

    /// <summary>
    /// Ends the specified game session, tearing down capture, cleaning in-memory states, and safely committing to storage.
    /// </summary>
    Task EndSessionAsync(GameSessionHandle handle, CancellationToken ct);

    /// <summary>
    /// Notifies the session orchestrator when a UI-driven target window has been bound to the session.
    /// </summary>
    Task OnWindowBoundAsync(GameSessionHandle handle, IntPtr hwnd, bool isFullscreen);

    /// <summary>
    /// Repoints an active session at the newly selected game window without creating replacement state.
    /// Returns false when no new capture can start, leaving the previous capture target intact.
    /// </summary>
    Task<bool> RetargetWindowAsync(GameSessionHandle handle, IntPtr hwnd, bool isFullscreen, CancellationToken ct);
}
