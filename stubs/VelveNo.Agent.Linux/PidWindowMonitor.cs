// Stands in for the game-window finder (WindowMonitor over user32/dwmapi, which Linux lacks): a watched game process
// is bound at once to a "window" whose handle equals its pid (Win32Helper maps such a handle back to the pid off
// Windows), sized as the capture stand-in's frames (the images of StandIns:Frames), visible and not minimized.
// Unwatching the process or stopping the monitor reports the window gone.
using System.Collections.Concurrent;
using VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Ports;

namespace VelveNo.Agent.Linux;

public sealed class PidWindowMonitor(ImageFolderFrames frames, ILogger<PidWindowMonitor> logger) : IWindowMonitor
{
    private readonly ConcurrentDictionary<int, byte> _watched = new();
    private readonly ConcurrentDictionary<int, WindowBinding> _bound = new();
    private long _lastScanTicks;

    public event Action<WindowBinding>? WindowBound;
    public event Action<WindowLost>? WindowInvalidated;
    public event Action<MonitoringError>? MonitoringError;

    public bool IsRunning { get; private set; }

    public DateTimeOffset? LastScanAt => Interlocked.Read(ref _lastScanTicks) is var t && t > 0 ? new DateTimeOffset(t, TimeSpan.Zero) : null;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        IsRunning = true;
        return Task.CompletedTask;
    }

    public void Stop()
    {
        IsRunning = false;
        foreach (var pid in _bound.Keys) Lose(pid, WindowLossReason.MonitorStopped);
    }

    public void Watch(int processId)
    {
        _watched.TryAdd(processId, 0);
        if (_bound.ContainsKey(processId)) return;
        try
        {
            var first = frames.Load()[0];
            var area = new WindowRect(0, 0, first.Width, first.Height);
            var binding = new WindowBinding(processId, processId, null, area, area, false, false, 96, DateTimeOffset.UtcNow);
            Interlocked.Exchange(ref _lastScanTicks, binding.BoundAt.UtcTicks);
            if (!_bound.TryAdd(processId, binding)) return;
            logger.LogInformation("Window bound for PID {Pid}: handle {Hwnd}, {Width}x{Height}", processId, processId, area.Width, area.Height);
            WindowBound?.Invoke(binding);
        }
        catch (Exception ex)
        {
            MonitoringError?.Invoke(new MonitoringError($"No window for PID {processId}: {ex.Message}", ex, true, nameof(PidWindowMonitor)));
        }
    }

    public void Unwatch(int processId)
    {
        _watched.TryRemove(processId, out _);
        Lose(processId, WindowLossReason.ProcessExited);
    }

    public void Configure(WindowMonitorOptions options) { }

    public IReadOnlyCollection<WindowBinding> GetSnapshot() => _bound.Values.ToList();

    public bool IsWatched(int processId) => _watched.ContainsKey(processId);

    public bool HasWindow(int processId) => _bound.ContainsKey(processId);

    public bool TryGetWindow(int processId, out WindowBinding binding)
    {
        var found = _bound.TryGetValue(processId, out var bound);
        binding = bound!;
        return found;
    }

    public void Dispose() => Stop();

    private void Lose(int processId, WindowLossReason reason)
    {
        if (_bound.TryRemove(processId, out var binding))
            WindowInvalidated?.Invoke(new WindowLost(processId, binding.Hwnd, reason, DateTimeOffset.UtcNow));
    }
}
