/*
 * Produces ISessionClock instances for callers that need one.
 */
namespace VelveNo.WindowsApp.Core.Shared.Infrastructure;

public interface ISessionClockFactory
{
    Application.Time.ISessionClock Create();
}
