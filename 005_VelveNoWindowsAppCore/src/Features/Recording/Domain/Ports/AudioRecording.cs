/*
 * Holds the immutable data that the audio recording port uses: raw PCM chunks with a starting tick
 * value, NAudio Core Audio device-change event payloads, and a device description record.
 */
using System;
using NAudio.CoreAudioApi;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

public sealed record AudioChunk(ReadOnlyMemory<byte> Pcm, long SampleStartTicks);

/// <summary>
/// The primary-constructor values are copied into get-only properties, so handlers can't change the
/// payload after the event is raised.
/// </summary>
public class DefaultDeviceChangedEventArgs(DataFlow dataFlow, Role role, string deviceId) : EventArgs
{
    public DataFlow DataFlow { get; } = dataFlow;
    public Role Role { get; } = role;
    public string DeviceId { get; } = deviceId;
}

public class DeviceStateChangedEventArgs(string deviceId, DeviceState newState) : EventArgs
{
    public string DeviceId { get; } = deviceId;
    public DeviceState NewState { get; } = newState;
}

/// <summary>
/// Positional record: two instances with equal fields compare equal, and DeviceDescription may be
/// omitted.
/// </summary>
public record AudioDeviceInfo(
    string Id,
    string FriendlyName,
    DeviceState State,
    string? DeviceDescription = null);
