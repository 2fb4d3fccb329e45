/*
 * Declares one asynchronous operation that handles a single outbox entry, with an optional
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;

public interface IOutboxEntryHandler
{
    Task HandleAsync(OutboxEntry entry, CancellationToken ct = default);
}
