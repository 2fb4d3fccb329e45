/*
 * Requires every domain event to expose the time it occurred.
 */
using System;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Events;

public interface IDomainEvent
{
    DateTime OccurredAt { get; }
}
