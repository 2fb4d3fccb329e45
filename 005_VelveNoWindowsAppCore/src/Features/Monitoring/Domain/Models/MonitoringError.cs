using System;

namespace VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;

/// <summary>
/// Error reported by the monitoring feature.
/// </summary>
/// <param name="Message">Human-readable description.</param>
/// <param name="Exception">Underlying exception, if any.</param>
/// <param name="Recoverable">True when monitoring can continue after the error.</param>
/// <param name="Source">Origin of the error.</param>
public sealed record MonitoringError(
    string Message,
    Exception? Exception,
    bool Recoverable,
    string Source);
