/*
 * Domain event carrying the recording id, pump name, timeout and time of a timed-out pump join.
 */
using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;






namespace VelveNo.WindowsApp.Core.Features.Recording.Application.Events;









public sealed record RecordingPumpJoinTimedOutEvent(
RecordingId RecordingId,
string Pump,
TimeSpan Timeout,
DateTimeOffset At) : DomainEvent;
