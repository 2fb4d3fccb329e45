using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Host.Gates;

namespace VelveNo.WindowsApp.Core.Features.Updates.Application;

/// <summary>
/// Orchestrator for handling version and update status from Electron
/// </summary>
public class UpdateOrchestrator
{
    private readonly IAgentGate _agentGate;
    private readonly ILogger<UpdateOrchestrator> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateOrchestrator"/> class.
    /// </summary>
    /// <param name="agentGate">The agent gate contract.</param>
    /// <param name="logger">The logger instance.</param>
    public UpdateOrchestrator(IAgentGate agentGate, ILogger<UpdateOrchestrator> logger)
    {
        _agentGate = agentGate ?? throw new ArgumentNullException(nameof(agentGate));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Handles version status update from Electron.
    ///
    /// Electron sends the update decision through IPC and .NET Core consumes it.
    /// </summary>
    /// <param name="isLatest">Whether the app version satisfies the minimum required version.</param>
    /// <param name="currentVersion">The reported app version.</param>
    /// <param name="requiredVersion">The minimum accepted version when Electron reports one.</param>
    public void HandleVersionStatusUpdate(bool isLatest, string? currentVersion, string? requiredVersion)
    {
        // The values are logged exactly as received; nulls are not substituted here, though
        // SetUpdateStatus also logs them with placeholders.
        _logger.LogInformation("Version status update from Electron: IsLatest={IsLatest}, Current={Current}, Required={Required}",
            isLatest, currentVersion, requiredVersion);

        // Update AgentGate with version status from Electron
        _agentGate.SetUpdateStatus(isLatest, currentVersion, requiredVersion);
    }
}
