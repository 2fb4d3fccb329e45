/*
 * Overall startup health; Initializing is an alias of NotStarted, so both share the value 0.
 */
namespace VelveNo.WindowsApp.Core.Host.Startup;

public enum StartupHealth
{
    NotStarted = 0,
    /// <summary>The coordinator's state before StartAsync.</summary>
    Initializing = NotStarted,
    Starting = 1,
    Healthy = 2,
    Degraded = 3,
    Stopping = 4,
    Stopped = 5,
    Failed = 6,
}
