using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;

/// <summary>
/// Resolves game text language immutably — ready BEFORE session start.
/// Called by CodGameSessionOrchestrator at session-start time only.
/// Lookup MUST be bounded: at most a local file read of a launcher manifest, never a network call.
/// If a manifest is absent or a node/path is missing, return <see cref="GameTextLanguage.Unknown"/> immediately.
/// Implementations MUST be thread-safe. Implementations MUST NOT throw; unknown/error = Unknown snapshot.
/// </summary>
public interface IGameTextLanguageResolver
{
    /// <summary>
    /// Called only at session start; must not throw or reach the network, returning Unknown when
    /// the launcher manifest or value is missing.
    /// </summary>
    GameTextLanguage ResolveForProcess(int processId);
}
