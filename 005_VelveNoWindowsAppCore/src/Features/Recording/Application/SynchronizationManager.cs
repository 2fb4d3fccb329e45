/*
 * Stores the session clock given to its constructor in a read-only field.
 */
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.Recording.Application;

// Holds the session's ISessionClock.
public sealed class SynchronizationManager
{
    private readonly ISessionClock _clock;

    public SynchronizationManager(ISessionClock clock) => _clock = clock;
}
