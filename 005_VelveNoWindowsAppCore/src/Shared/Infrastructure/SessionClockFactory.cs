/*
 * Hands out a fresh SessionClock per call, each anchored at its creation.
 */
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Shared.Infrastructure;

public sealed class SessionClockFactory : ISessionClockFactory
{
    public ISessionClock Create() => new SessionClock();
}
