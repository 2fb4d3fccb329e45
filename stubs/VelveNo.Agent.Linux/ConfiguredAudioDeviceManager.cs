// Stands in for the Windows audio endpoints (AudioDeviceManager over the MMDevice API, which Linux lacks): it lists the
// render and capture devices configured under StandIns:RenderDevices / StandIns:CaptureDevices (Id, Name), as
// active devices, and has no sound hardware behind them - no default device, no device to open by id, and no
// change ever to report - so every recording track runs silence-only and still writes its WAV.
using Microsoft.Extensions.Options;
using NAudio.CoreAudioApi;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

namespace VelveNo.Agent.Linux;

public sealed class ConfiguredAudioDeviceManager(IOptions<StandInOptions> options) : IAudioDeviceManager
{
    public event EventHandler<DefaultDeviceChangedEventArgs>? DefaultDeviceChanged { add { } remove { } }

    public event EventHandler<DeviceStateChangedEventArgs>? DeviceStateChanged { add { } remove { } }

    public Task<MMDevice?> GetDefaultRenderDeviceAsync(CancellationToken ct = default) => Task.FromResult<MMDevice?>(null);

    public Task<MMDevice?> GetDefaultCaptureDeviceAsync(CancellationToken ct = default) => Task.FromResult<MMDevice?>(null);

    public Task<MMDevice?> GetDeviceByIdAsync(string deviceId, CancellationToken ct = default) => Task.FromResult<MMDevice?>(null);

    public Task<IEnumerable<AudioDeviceInfo>> GetRenderDevicesAsync(CancellationToken ct = default)
        => Task.FromResult(List(options.Value.RenderDevices));

    public Task<IEnumerable<AudioDeviceInfo>> GetCaptureDevicesAsync(CancellationToken ct = default)
        => Task.FromResult(List(options.Value.CaptureDevices));

    private static IEnumerable<AudioDeviceInfo> List(IEnumerable<StandInAudioDevice> devices)
        => devices.Select(d => new AudioDeviceInfo(d.Id, d.Name, DeviceState.Active, d.Name)).ToList();
}
