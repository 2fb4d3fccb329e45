/*
 * Declares an empty sealed class in the monitoring application layer with no members.
 */
namespace VelveNo.WindowsApp.Core.Features.Monitoring.Application;

public sealed class StatusPublisher
{
}
