/*
 * Polls the OS process list on a timer, or sooner on request, and turns it into start and exit
 * notifications for the configured games. StartAsync runs a background loop that calls Scan, then
 * waits for the scan interval plus random jitter, or until TriggerScan releases a one-slot
 * semaphore. Each Scan matches every process name against the game list, adds newly seen processes
 * to the tracked map and raises ProcessStarted. A tracked process is removed and reported only
 * after it has been missing for the respawn grace. Scans are serialized by a lock, while the query
 * methods read the tracked map from other threads.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using VelveNo.Models;
using VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.Monitoring.Infrastructure;

/// <summary>
/// Watches the process list for the configured games by name: a definition's ProcessName (with or
/// without ".exe", any case), or its ProcessNamePattern (a * and ? wildcard). A process that appears
/// is reported once; one that is gone for RespawnGrace is reported as exited. Works on any OS:
/// where process names are cut to 15 characters (Linux), a cut name matches its full name.
/// </summary>
public sealed class GameProcessMonitor : IGameProcessMonitor
{
    /// <summary>
    /// A process name of exactly this length is treated as possibly cut short; Matches then
    /// compares it as a prefix of a longer expected name.
    /// </summary>
    private const int TruncatedNameLength = 15;

    /// <summary>
    /// One entry per definition with a non-blank ProcessName: the definition, its name without
    /// ".exe", and a compiled wildcard regex, or null when no pattern is set.
    /// </summary>
    private readonly IReadOnlyList<(GameDefinition Definition, string Name, Regex? Pattern)> _games;
    private readonly ProcessMonitorOptions _options;
    private readonly ILogger<GameProcessMonitor> _logger;
    /// <summary>
    /// Keyed by the definition's raw ProcessName and the PID. The scan stops at the first
    /// definition that matches, so a PID is tracked under at most one game.
    /// </summary>
    private readonly ConcurrentDictionary<(string Key, int Pid), TrackedGameProcess> _tracked = new();
    /// <summary>
    /// The first scan at which a tracked key was absent. It is cleared when the key is seen again,
    /// so the grace restarts after every reappearance.
    /// </summary>
    private readonly ConcurrentDictionary<(string Key, int Pid), DateTimeOffset> _missingSince = new();
    /// <summary>
    /// The count is capped at 1, so any number of TriggerScan calls between two scans cause one
    /// early wake-up.
    /// </summary>
    private readonly SemaphoreSlim _scanNow = new(0, 1);
    /// <summary>
    /// Serializes Scan between the background loop and direct callers, so the seen set and the
    /// missing timestamps come from one pass at a time.
    /// </summary>
    private readonly object _scanLock = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// UTC ticks of the last completed scan; 0 means no scan has finished yet, which LastScanAt
    /// turns into null.
    /// </summary>
    private long _lastScanTicks;

    public GameProcessMonitor(IEnumerable<GameDefinition> definitions, ProcessMonitorOptions options, ILogger<GameProcessMonitor> logger)
    {
        _options = options ?? ProcessMonitorOptions.Default;
        _logger = logger;
        // A pattern is escaped first and then only the escaped * and ? are turned back into
        // wildcards. For example, "Game*.exe" becomes ^Game.*$, which matches "GameClient" in any
        // case, and other regex characters stay literal.
        _games = (definitions ?? [])
            .Where(d => !string.IsNullOrWhiteSpace(d.ProcessName))
            .Select(d => (d, StripExe(d.ProcessName), string.IsNullOrWhiteSpace(d.ProcessNamePattern)
                ? null
                : new Regex("^" + Regex.Escape(StripExe(d.ProcessNamePattern!)).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))
            .ToList();
    }

    public event Action<TrackedGameProcess>? ProcessStarted;
    public event Action<TrackedGameProcess>? ProcessExited;
    public event Action<MonitoringError>? MonitoringError;

    public bool IsRunning => _loop is { IsCompleted: false };

    public DateTimeOffset? LastScanAt => Interlocked.Read(ref _lastScanTicks) is var t && t > 0 ? new DateTimeOffset(t, TimeSpan.Zero) : null;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A second start while the loop is alive does nothing. After Stop, a new linked token
        // source and loop are created.
        if (IsRunning) return Task.CompletedTask;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _cts.Token;
        // CancellationToken.None lets the task start even when the token is already cancelled; the
        // loop then exits at its first check.
        _loop = Task.Run(() => LoopAsync(token), CancellationToken.None);
        _logger.LogInformation("Process monitor started for {Count} game(s)", _games.Count);
        return Task.CompletedTask;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Scan();
            // The jitter spreads scans out. With a 2 s interval and MaxJitterMs 500, the wait is
            // 2.000 to 2.499 s. Math.Max keeps the upper bound at least 1, so a jitter of 0 gives
            // Next(0, 1) = 0.
            var wait = _options.ScanInterval + TimeSpan.FromMilliseconds(Random.Shared.Next(0, Math.Max(1, _options.MaxJitterMs)));
            try
            {
                // Returns early when TriggerScan has released the semaphore. Cancellation throws
                // and ends the loop.
                await _scanNow.WaitAsync(wait, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public void TriggerScan()
    {
        // The count check skips needless releases. The catch covers two callers that both saw 0
        // and raced to release.
        if (_scanNow.CurrentCount == 0)
        {
            try { _scanNow.Release(); } catch (SemaphoreFullException) { }
        }
    }

    /// <summary>One pass over the process list.</summary>
    internal void Scan()
    {
        lock (_scanLock)
        {
            var now = DateTimeOffset.UtcNow;
            var seen = new HashSet<(string, int)>();
            Process[] processes;
            try
            {
                // If listing fails, the error is reported and the whole pass is skipped: no exits
                // are raised and LastScanAt keeps its old value.
                processes = Process.GetProcesses();
            }
            catch (Exception ex)
            {
                MonitoringError?.Invoke(new MonitoringError("Listing the processes failed", ex, true, nameof(GameProcessMonitor)));
                return;
            }

            foreach (var process in processes)
            {
                // Each Process object is disposed after its name is read, whether or not it
                // matched.
                using (process)
                {
                    string name;
                    // The process can exit between listing and reading its name; it is then
                    // skipped.
                    try { name = process.ProcessName; }
                    catch (InvalidOperationException) { continue; }

                    foreach (var (definition, expected, pattern) in _games)
                    {
                        if (!Matches(name, expected, pattern)) continue;
                        var key = (definition.ProcessName, process.Id);
                        seen.Add(key);
                        // Being seen again cancels any running exit grace for this key.
                        _missingSince.TryRemove(key, out _);
                        // Already tracked: nothing new to report, and no later definition is tried
                        // for this process.
                        if (_tracked.ContainsKey(key)) break;
                        var tracked = new TrackedGameProcess(definition.ProcessName, process.Id, name, ExePath(process), now);
                        // TryAdd makes sure only one ProcessStarted is raised per key, even if the
                        // key was added concurrently.
                        if (_tracked.TryAdd(key, tracked))
                        {
                            _logger.LogInformation("Game process started: {Game} ({Name}, PID {Pid})", definition.GameName, name, process.Id);
                            Raise(ProcessStarted, tracked);
                        }
                        break;
                    }
                }
            }

            // Exit detection example with RespawnGrace of 5 s: a key first missing at t=0 gets
            // since=0; at t=3 it is still kept; at t=6 it is removed and ProcessExited is raised.
            // If the same PID reappears within the grace, nothing is reported.
            foreach (var (key, tracked) in _tracked)
            {
                if (seen.Contains(key)) continue;
                var since = _missingSince.GetOrAdd(key, now);
                if (now - since < _options.RespawnGrace) continue;
                if (_tracked.TryRemove(key, out _))
                {
                    _missingSince.TryRemove(key, out _);
                    _logger.LogInformation("Game process exited: {Name} (PID {Pid})", tracked.ProcessName, tracked.ProcessId);
                    Raise(ProcessExited, tracked);
                }
            }
            // Only a pass that completed updates the timestamp.
            Interlocked.Exchange(ref _lastScanTicks, now.UtcTicks);
        }
    }

    internal static bool Matches(string processName, string expected, Regex? pattern)
    {
        // Both sides are compared without ".exe": "Game.EXE" matches expected "game". The pattern
        // is tried next, and then the cut-name rule.
        var name = StripExe(processName);
        if (string.Equals(name, expected, StringComparison.OrdinalIgnoreCase)) return true;
        if (pattern?.IsMatch(name) == true) return true;
        // Linux keeps only the first 15 characters of a process name.
        return name.Length == TruncatedNameLength && expected.Length > TruncatedNameLength
               && expected.StartsWith(name, StringComparison.OrdinalIgnoreCase);
    }

    private string ExePath(Process process)
    {
        // The executable path is looked up only when the options ask for it. Any failure to read
        // the main module, such as denied access, gives an empty path instead of failing the scan.
        if (!_options.ResolveExePath) return string.Empty;
        try { return process.MainModule?.FileName ?? string.Empty; }
        catch (Exception) { return string.Empty; }
    }

    /// <summary>
    /// A throwing subscriber is reported as a MonitoringError, so the scan goes on with the other
    /// processes.
    /// </summary>
    private void Raise(Action<TrackedGameProcess>? handler, TrackedGameProcess process)
    {
        try { handler?.Invoke(process); }
        catch (Exception ex)
        {
            MonitoringError?.Invoke(new MonitoringError("A process event handler failed", ex, true, nameof(GameProcessMonitor)));
        }
    }

    /// <summary>
    /// Removes a trailing ".exe" in any case: "Game.Exe" becomes "Game"; other names are returned
    /// unchanged.
    /// </summary>
    private static string StripExe(string name)
        => name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;

    public void Stop()
    {
        _cts?.Cancel();
        // Waits up to 2 s for the loop to notice the cancellation. A loop that takes longer is
        // left running but is no longer referenced.
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        _loop = null;
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it while scans keep changing the map.
    /// </summary>
    public IReadOnlyCollection<TrackedGameProcess> GetSnapshot() => _tracked.Values.ToList();

    public bool IsTracked(string gameKey, int pid) => _tracked.ContainsKey((gameKey, pid));

    /// <summary>
    /// Looks up by the definition's raw ProcessName, the same key form that Scan uses.
    /// </summary>
    public bool TryGet(string gameKey, int pid, out TrackedGameProcess process)
    {
        if (_tracked.TryGetValue((gameKey, pid), out var found))
        {
            process = found;
            return true;
        }
        process = null!;
        return false;
    }

    /// <summary>
    /// Stops the loop before disposing the semaphore that the loop waits on.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _cts?.Dispose();
        _scanNow.Dispose();
    }
}
