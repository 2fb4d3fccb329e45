/*
 * Accepts a fully built GameEvent for asynchronous queuing.
 */
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Host.Ipc;

public interface IUiEventSink
{
    ValueTask EnqueueAsync(GameEvent evt, CancellationToken ct = default);
}
