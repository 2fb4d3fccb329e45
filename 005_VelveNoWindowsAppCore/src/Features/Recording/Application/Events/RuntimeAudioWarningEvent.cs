/*
 * Domain event describing an audio warning for a track and its configured device.
 */
using VelveNo.WindowsApp.Core.Shared.Domain;






namespace VelveNo.WindowsApp.Core.Features.Recording.Application.Events;








public sealed record RuntimeAudioWarningEvent(
string TrackName,
string ConfiguredDeviceId,
string WarningReason,
DateTimeOffset At) : DomainEvent;
