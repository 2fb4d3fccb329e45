/*
 * Marks a Policy Studio session across processes with a JSON file in the override directory
 * holding the owner's process id and start time. Begin writes it and returns a handle that deletes
 * it on disposal; IsRunning checks that the recorded process is still alive.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace VelveNo.WindowsApp.Core.Features.Content.Infrastructure;

/// <summary>Cross-process marker for Policy Studio session.</summary>
public static class PolicyStudioSession
{
    public const string MarkerFileName = "policy-studio.session.json";
    public static string MarkerPath(string overrideDirectory) =>
        Path.Combine(overrideDirectory, MarkerFileName);

    public static IDisposable Begin(string overrideDirectory)
    {
        Directory.CreateDirectory(overrideDirectory);
        using var self = Process.GetCurrentProcess();
        var path = MarkerPath(overrideDirectory);
        File.WriteAllText(path, JsonSerializer.Serialize(
            new Marker(self.Id, self.StartTime.ToUniversalTime())));
        return new Ending(path);
    }

    public static bool IsRunning(string overrideDirectory, out int pid)
    {
        pid = 0;
        try
        {
            var path = MarkerPath(overrideDirectory);
            if (!File.Exists(path)) return false;
            var marker = JsonSerializer.Deserialize<Marker>(File.ReadAllText(path));
            if (marker is null || marker.Pid <= 0) return false;
            pid = marker.Pid;
            using var process = Process.GetProcessById(marker.Pid);
            // Start times must match within one second, so a later process that reused the same id
            // does not count as running.
            return !process.HasExited
                && Math.Abs((process.StartTime.ToUniversalTime() - marker.ProcessStartUtc).TotalSeconds) < 1;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or IOException or UnauthorizedAccessException or JsonException
            or System.ComponentModel.Win32Exception)
        {
            // An unreadable marker or a process that cannot be found or inspected is reported as
            // not running; pid may still hold the marker's id.
            return false;
        }
    }

    private sealed record Marker(int Pid, DateTime ProcessStartUtc);

    private sealed class Ending(string path) : IDisposable
    {
        private int _done;
        public void Dispose()
        {
            // Exchange makes deletion happen at most once, even if Dispose is called repeatedly or
            // concurrently.
            if (Interlocked.Exchange(ref _done, 1) != 0) return;
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
