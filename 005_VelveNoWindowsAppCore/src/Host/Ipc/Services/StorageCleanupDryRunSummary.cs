using System;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>
/// What the one-time first dry run left behind: the summary the preview reported.
/// </summary>
public sealed record StorageCleanupDryRunSummary(
    string Trigger,
    int Recordings,
    int Files,
    ulong Bytes,
    DateTime CompletedAtUtc);
