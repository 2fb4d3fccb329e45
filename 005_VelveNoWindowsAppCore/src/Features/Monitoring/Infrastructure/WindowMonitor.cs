/*
 * Keeps one bound top-level window per watched process ID, refreshed by a background loop every
 * 500 ms and by Watch for a newly added ID. Each per-process scan first tests the current binding
 * and drops it with a reason when a check fails. It then searches all top-level windows for the
 * best candidate and raises WindowBound when that differs from the current one. Bindings, watched
 * IDs and minimize timestamps live in concurrent dictionaries shared by the loop, the Watch and
 * Unwatch callers and the query methods. Exceptions from handlers and from the native calls become
 * MonitoringError events.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.Monitoring.Infrastructure;

/// <summary>
/// Finds and follows the main window of each watched process (user32, dwmapi): the largest
/// visible, uncloaked top-level window of at least the minimum size. A change of window is reported
/// as a new binding; a window that goes away, hides, is cloaked or stays minimized past the grace
/// is reported as invalidated.
/// </summary>
public sealed class WindowMonitor : IWindowMonitor
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    private readonly ILogger<WindowMonitor> _logger;
    /// <summary>
    /// Not readonly: Configure can replace it at any time, and each scan reads the current value.
    /// </summary>
    private WindowMonitorOptions _options;
    /// <summary>
    /// Used as a concurrent set of PIDs; the byte value has no meaning.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _watched = new();
    private readonly ConcurrentDictionary<int, WindowBinding> _bound = new();
    /// <summary>
    /// When the bound window of a PID was first seen minimized. Lost uses it to apply the minimized
    /// grace, and the entry is cleared once the window is restored.
    /// </summary>
    private readonly ConcurrentDictionary<int, DateTimeOffset> _minimizedSince = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private long _lastScanTicks;

    public WindowMonitor(ILogger<WindowMonitor> logger, WindowMonitorOptions options)
    {
        _logger = logger;
        _options = options ?? WindowMonitorOptions.Default;
    }

    public event Action<WindowBinding>? WindowBound;
    public event Action<WindowLost>? WindowInvalidated;
    public event Action<MonitoringError>? MonitoringError;

    public bool IsRunning => _loop is { IsCompleted: false };

    public DateTimeOffset? LastScanAt => Interlocked.Read(ref _lastScanTicks) is var t && t > 0 ? new DateTimeOffset(t, TimeSpan.Zero) : null;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (IsRunning) return Task.CompletedTask;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _cts.Token;
        // The do-while scans once at once and then on every tick. ContinueWith makes _loop a task
        // that completes without fault when cancellation ends WaitForNextTickAsync, so Stop's Wait
        // does not throw for it.
        _loop = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(PollInterval);
            do
            {
                Scan();
            }
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false));
        }, CancellationToken.None).ContinueWith(_ => { }, TaskScheduler.Default);
        return Task.CompletedTask;
    }

    public void Stop()
    {
        _cts?.Cancel();
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        _loop = null;
        // Every binding is reported as lost with MonitorStopped and the bound map is emptied.
        // Watched PIDs stay, so a later StartAsync binds their windows again.
        foreach (var (pid, binding) in _bound)
        {
            if (_bound.TryRemove(pid, out _))
                Raise(() => WindowInvalidated?.Invoke(new WindowLost(pid, binding.Hwnd, WindowLossReason.MonitorStopped, DateTimeOffset.UtcNow)));
        }
    }

    public void Watch(int processId)
    {
        // Only the call that adds the PID scans at once; repeated Watch calls for the same PID do
        // nothing.
        if (_watched.TryAdd(processId, 0)) Scan(processId);
    }

    public void Unwatch(int processId)
    {
        _watched.TryRemove(processId, out _);
        _minimizedSince.TryRemove(processId, out _);
        // Only a PID that had a bound window gets a WindowInvalidated, with the reason
        // ProcessExited.
        if (_bound.TryRemove(processId, out var binding))
            Raise(() => WindowInvalidated?.Invoke(new WindowLost(processId, binding.Hwnd, WindowLossReason.ProcessExited, DateTimeOffset.UtcNow)));
    }

    public void Configure(WindowMonitorOptions options) => _options = options ?? WindowMonitorOptions.Default;

    public IReadOnlyCollection<WindowBinding> GetSnapshot() => _bound.Values.ToList();

    public bool IsWatched(int processId) => _watched.ContainsKey(processId);

    public bool HasWindow(int processId) => _bound.ContainsKey(processId);

    public bool TryGetWindow(int processId, out WindowBinding binding)
    {
        if (_bound.TryGetValue(processId, out var found))
        {
            binding = found;
            return true;
        }
        binding = null!;
        return false;
    }

    private void Scan()
    {
        // Each PID is scanned on its own, and a failure for one PID is caught inside Scan(pid), so
        // the others are still scanned.
        foreach (var pid in _watched.Keys) Scan(pid);
        Interlocked.Exchange(ref _lastScanTicks, DateTimeOffset.UtcNow.UtcTicks);
    }

    private void Scan(int pid)
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            // The invalidation check comes before the search, so a window lost in this pass can be
            // replaced by another in the same pass. current is then null, so the new binding has
            // no previous handle.
            if (_bound.TryGetValue(pid, out var current) && Lost(current, now) is { } reason)
            {
                _bound.TryRemove(pid, out _);
                _minimizedSince.TryRemove(pid, out _);
                _logger.LogInformation("Window 0x{Hwnd:X} of PID {Pid} lost: {Reason}", current.Hwnd.ToInt64(), pid, reason);
                Raise(() => WindowInvalidated?.Invoke(new WindowLost(pid, current.Hwnd, reason, now)));
                current = null;
            }

            var best = FindBestWindow(pid);
            // There is nothing to do when no window qualifies or the best one is already bound. If
            // a still-valid binding is beaten by another window, the new binding replaces it
            // without a WindowInvalidated and records the old handle as previous.
            if (best == 0 || best == current?.Hwnd) return;
            var binding = Describe(pid, best, current?.Hwnd, now);
            _bound[pid] = binding;
            _logger.LogInformation("Window bound for PID {Pid}: 0x{Hwnd:X} {W}x{H}{Full}",
                pid, best.ToInt64(), binding.ClientArea.Width, binding.ClientArea.Height, binding.IsFullscreen ? " (fullscreen)" : "");
            Raise(() => WindowBound?.Invoke(binding));
        }
        catch (Exception ex)
        {
            MonitoringError?.Invoke(new MonitoringError($"Window scan for PID {pid} failed", ex, true, nameof(WindowMonitor)));
        }
    }

    /// <summary>
    /// The checks run in order, and the first failing one gives the reason: the handle is gone, the
    /// window's owner is another process, cloaked, minimized past the grace, or hidden. Example
    /// with a 10 s MinimizedGrace: minimized at t=0 is still kept at t=8, and at t=11 the reason is
    /// MinimizedProlonged.
    /// </summary>
    private WindowLossReason? Lost(WindowBinding binding, DateTimeOffset now)
    {
        var hwnd = binding.Hwnd;
        if (!IsWindow(hwnd)) return WindowLossReason.InvalidHandle;
        GetWindowThreadProcessId(hwnd, out var owner);
        if (owner != binding.ProcessId) return WindowLossReason.OwnershipChanged;
        if (IsCloaked(hwnd)) return WindowLossReason.Cloaked;
        if (IsIconic(hwnd))
        {
            var since = _minimizedSince.GetOrAdd(binding.ProcessId, now);
            return now - since > _options.MinimizedGrace ? WindowLossReason.MinimizedProlonged : null;
        }
        // Not minimized, so any minimize timer for this PID starts over the next time.
        _minimizedSince.TryRemove(binding.ProcessId, out _);
        return IsWindowVisible(hwnd) ? null : WindowLossReason.Hidden;
    }

    /// <summary>
    /// Walks every top-level window and keeps only those owned by the PID that are visible,
    /// uncloaked, not minimized and at least MinWidth by MinHeight. Without PreferLargest the first
    /// qualifying window in enumeration order wins. With it the largest area wins, and a tie keeps
    /// the earlier one.
    /// </summary>
    private nint FindBestWindow(int pid)
    {
        nint best = 0;
        long bestArea = 0;
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var owner);
            if (owner != pid || !IsWindowVisible(hwnd) || IsCloaked(hwnd) || IsIconic(hwnd)) return true;
            if (!GetWindowRect(hwnd, out var r)) return true;
            var w = r.Right - r.Left;
            var h = r.Bottom - r.Top;
            if (w < _options.MinWidth || h < _options.MinHeight) return true;
            // The product is computed in long, so large sizes cannot overflow int.
            long area = (long)w * h;
            if (best == 0 || (_options.PreferLargest && area > bestArea))
            {
                best = hwnd;
                bestArea = area;
            }
            // Returning true keeps EnumWindows going over all top-level windows.
            return true;
        }, 0);
        return best;
    }

    /// <summary>
    /// Bounds are the window rectangle in screen coordinates, and the client area is reported from
    /// origin 0,0. Fullscreen means the window rectangle covers the whole rectangle of its monitor.
    /// For example, a window at -8,-8 to 1928,1088 on a monitor at 0,0 to 1920,1080 counts as
    /// fullscreen.
    /// </summary>
    private static WindowBinding Describe(int pid, nint hwnd, nint? previous, DateTimeOffset now)
    {
        GetWindowRect(hwnd, out var r);
        GetClientRect(hwnd, out var c);
        var bounds = new WindowRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
        var monitor = MonitorFromWindow(hwnd, 2);
        // GetMonitorInfo reads Size to know the structure layout, so it must be set before the
        // call.
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        var fullscreen = GetMonitorInfo(monitor, ref info)
                         && r.Left <= info.Monitor.Left && r.Top <= info.Monitor.Top
                         && r.Right >= info.Monitor.Right && r.Bottom >= info.Monitor.Bottom;
        var dpi = GetDpiForWindow(hwnd);
        // A DPI of 0 from GetDpiForWindow is reported as 96.
        return new WindowBinding(pid, hwnd, previous, bounds, new WindowRect(0, 0, c.Right - c.Left, c.Bottom - c.Top),
            fullscreen, IsIconic(hwnd), dpi == 0 ? 96 : dpi, now);
    }

    /// <summary>
    /// True only when the attribute call succeeds (returns 0) and the value is nonzero. A failed
    /// call counts as not cloaked.
    /// </summary>
    private static bool IsCloaked(nint hwnd)
        => DwmGetWindowAttribute(hwnd, 14, out var cloaked, sizeof(int)) == 0 && cloaked != 0;

    /// <summary>
    /// Keeps a throwing subscriber from ending a scan or Stop; the exception is passed on as a
    /// MonitoringError.
    /// </summary>
    private void Raise(Action raise)
    {
        try { raise(); }
        catch (Exception ex)
        {
            MonitoringError?.Invoke(new MonitoringError("A window event handler failed", ex, true, nameof(WindowMonitor)));
        }
    }

    /// <summary>
    /// Stop runs first, so subscribers get MonitorStopped for each bound window before the token
    /// source is disposed.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _cts?.Dispose();
    }

    /// <summary>
    /// Field order must match the native rectangle layout: left, top, right, bottom, as four ints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public Rect Monitor; public Rect Work; public uint Flags; }

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool GetWindowRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool GetClientRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);
}
