using NAudio.CoreAudioApi;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>
/// Audio device management interface for handling Windows audio device enumeration, monitoring,
/// and switching scenarios.
/// </summary>
public interface IAudioDeviceManager
{
    /// <summary>
    /// Gets the default audio render device (for loopback capture).
    /// </summary>
    Task<MMDevice?> GetDefaultRenderDeviceAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets the default audio capture device (for microphone/input capture).
    /// </summary>
    Task<MMDevice?> GetDefaultCaptureDeviceAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets a specific audio device by ID.
    /// </summary>
    Task<MMDevice?> GetDeviceByIdAsync(string deviceId, CancellationToken ct = default);

    /// <summary>
    /// Gets all available audio render devices (outputs/playback).
    /// </summary>
    Task<IEnumerable<AudioDeviceInfo>> GetRenderDevicesAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets all available audio capture devices (inputs/microphones).
    /// </summary>
    Task<IEnumerable<AudioDeviceInfo>> GetCaptureDevicesAsync(CancellationToken ct = default);

    /// <summary>
    /// Event raised when audio device configuration changes.
    /// </summary>
    event EventHandler<DefaultDeviceChangedEventArgs>? DefaultDeviceChanged;

    /// <summary>
    /// Event raised when a specific audio device state changes.
    /// </summary>
    event EventHandler<DeviceStateChangedEventArgs>? DeviceStateChanged;
}
