using System;

namespace VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;

/// <summary>
/// One detected game process.
/// </summary>
/// <param name="GameKey">Game identifier.</param>
/// <param name="ProcessId">OS process id.</param>
/// <param name="ProcessName">Process name.</param>
/// <param name="ExePath">Path to the executable.</param>
/// <param name="DetectedAt">Timestamp when the process was detected.</param>
public sealed record TrackedGameProcess(
    string GameKey,
    int ProcessId,
    string ProcessName,
    string ExePath,
    DateTimeOffset DetectedAt);
