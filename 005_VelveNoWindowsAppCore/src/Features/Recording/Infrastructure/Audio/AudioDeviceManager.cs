/*
 * Wraps the Windows MMDevice API through NAudio to look up audio endpoints and report changes to
 * them. One enumerator is created lazily under a lock the first time any lookup runs. That same
 * call registers a NotificationClient, which forwards device state changes, removals and
 * default-device switches to this class's two events. Lookups by id return only active devices and
 * turn COM lookup failures into null, defaults use the Multimedia role, and lists hold active
 * endpoints only. Dispose unregisters the callback and releases the enumerator; a later lookup
 * creates and registers a new one.
 */
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// Windows audio endpoints through the MMDevice API (NAudio): lists, defaults, lookups by id, and
/// the default-device and device-state notifications. The enumerator is created on first use.
/// </summary>
public sealed class AudioDeviceManager : IAudioDeviceManager, IDisposable
{
    private readonly ILogger<AudioDeviceManager> _logger;
    /// <summary>
    /// Guards creation and disposal of the enumerator, so concurrent first calls share one instance
    /// and one registered callback.
    /// </summary>
    private readonly object _gate = new();
    private MMDeviceEnumerator? _enumerator;
    private NotificationClient? _notifications;

    public AudioDeviceManager(ILogger<AudioDeviceManager> logger)
    {
        _logger = logger;
    }

    public event EventHandler<DefaultDeviceChangedEventArgs>? DefaultDeviceChanged;

    public event EventHandler<DeviceStateChangedEventArgs>? DeviceStateChanged;

    /// <summary>
    /// Events only start flowing once something reads this property, because the notification
    /// callback is registered here and not in the constructor.
    /// </summary>
    private MMDeviceEnumerator Enumerator
    {
        get
        {
            lock (_gate)
            {
                if (_enumerator is null)
                {
                    var enumerator = new MMDeviceEnumerator();
                    _notifications = new NotificationClient(this);
                    enumerator.RegisterEndpointNotificationCallback(_notifications);
                    _enumerator = enumerator;
                }
                return _enumerator;
            }
        }
    }

    public Task<MMDevice?> GetDefaultRenderDeviceAsync(CancellationToken ct = default)
        => Task.FromResult(GetDefault(DataFlow.Render));

    public Task<MMDevice?> GetDefaultCaptureDeviceAsync(CancellationToken ct = default)
        => Task.FromResult(GetDefault(DataFlow.Capture));

    public Task<MMDevice?> GetDeviceByIdAsync(string deviceId, CancellationToken ct = default)
    {
        // Blank ids return null without touching the enumerator.
        if (string.IsNullOrWhiteSpace(deviceId)) return Task.FromResult<MMDevice?>(null);
        try
        {
            var device = Enumerator.GetDevice(deviceId);
            // A device that is unplugged or disabled cannot be captured from.
            return Task.FromResult(device.State == DeviceState.Active ? device : null);
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            // An unknown or malformed id surfaces as a COMException; it is logged with its HRESULT
            // and reported as null, the same as an inactive device.
            _logger.LogWarning("Audio device {DeviceId} not found (0x{HResult:X8})", deviceId, ex.HResult);
            return Task.FromResult<MMDevice?>(null);
        }
    }

    public Task<IEnumerable<AudioDeviceInfo>> GetRenderDevicesAsync(CancellationToken ct = default)
        => Task.FromResult(List(DataFlow.Render));

    public Task<IEnumerable<AudioDeviceInfo>> GetCaptureDevicesAsync(CancellationToken ct = default)
        => Task.FromResult(List(DataFlow.Capture));

    private MMDevice? GetDefault(DataFlow flow)
    {
        var enumerator = Enumerator;
        // Checking HasDefaultAudioEndpoint first yields null on a machine with no endpoint of that
        // flow, without calling GetDefaultAudioEndpoint when no default exists.
        return enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia)
            ? enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia)
            : null;
    }

    private IEnumerable<AudioDeviceInfo> List(DataFlow flow)
    {
        var devices = new List<AudioDeviceInfo>();
        // Only Active endpoints are listed, so disabled, unplugged and absent devices never
        // appear; each one is copied into an AudioDeviceInfo record.
        foreach (var device in Enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            devices.Add(new AudioDeviceInfo(device.ID, device.FriendlyName, device.State, device.DeviceFriendlyName));
        }
        return devices;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_enumerator is null) return;
            // The callback is unregistered before the enumerator is disposed, so the forwarding
            // client is detached before the enumerator is released.
            if (_notifications is not null) _enumerator.UnregisterEndpointNotificationCallback(_notifications);
            _enumerator.Dispose();
            _enumerator = null;
        }
    }

    /// <summary>
    /// Forwards the system callbacks to the owner's events and ignores additions and property
    /// changes. A removal is reported as a state change to NotPresent, so subscribers handle both
    /// cases through DeviceStateChanged.
    /// </summary>
    private sealed class NotificationClient(AudioDeviceManager owner) : IMMNotificationClient
    {
        public void OnDeviceStateChanged(string deviceId, DeviceState newState)
            => owner.DeviceStateChanged?.Invoke(owner, new DeviceStateChangedEventArgs(deviceId, newState));

        public void OnDeviceAdded(string pwstrDeviceId) { }

        public void OnDeviceRemoved(string deviceId)
            => owner.DeviceStateChanged?.Invoke(owner, new DeviceStateChangedEventArgs(deviceId, DeviceState.NotPresent));

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
            => owner.DefaultDeviceChanged?.Invoke(owner, new DefaultDeviceChangedEventArgs(flow, role, defaultDeviceId));

        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
    }
}
