using System.Diagnostics;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Application;

public sealed class SessionSupervisor
{
    private readonly object _lock = new();
    private Process? _activeProcess; // Track the actually running process

    /// <summary>
    /// Returns true and takes ownership only when nothing is tracked or the tracked process has
    /// exited; an exited one is replaced without EndIfRunning.
    /// </summary>
    public bool TryBegin(Process proc)
    {
        lock (_lock)
        {
            // Reject while a tracked process is still running
            if (_activeProcess is null || _activeProcess.HasExited)
            {
                _activeProcess = proc;
                return true;
            }
            return false;
        }
    }

    public void EndIfRunning(Process proc)
    {
        lock (_lock)
        {
            // Only clear if it's the same process (by Id)
            if (_activeProcess is not null && _activeProcess.Id == proc.Id)
            {
                _activeProcess = null;
            }
        }
    }

}
