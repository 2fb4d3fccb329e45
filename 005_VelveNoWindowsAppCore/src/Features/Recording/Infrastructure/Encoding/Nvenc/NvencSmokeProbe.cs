using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Gpu;
using VelveNo.WindowsApp.Core.Shared.Infrastructure;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.Nvenc;

/// <summary>
/// Proves the native encoder on this machine before a recording trusts it: loads the driver's API,
/// opens a session on the capture device, negotiates a 1280x720 H.264 (and, when asked, AV1)
/// configuration against the GPU's caps and initializes the encoder with it.
/// </summary>
internal sealed class NvencSmokeProbe : INativeEncoderProbe
{
    private readonly ILogger<NvencSmokeProbe> _logger;
    private readonly Func<ID3D11DeviceProvider> _deviceProvider;
    private readonly INvEncApiProvider _apiProvider;

    public NvencSmokeProbe(ILoggerFactory loggerFactory, Func<ID3D11DeviceProvider> deviceProvider,
        IOptions<MediaToolsOptions> mediaTools, INvEncApiProvider apiProvider)
    {
        _logger = loggerFactory.CreateLogger<NvencSmokeProbe>();
        _deviceProvider = deviceProvider;
        _apiProvider = apiProvider;
    }

    public Task<NativeEncoderStatus> ProbeAsync(bool probeAv1, CancellationToken ct)
        => Task.Run(() => Probe(probeAv1), ct);

    private NativeEncoderStatus Probe(bool probeAv1)
    {
        INvEncApi api;
        try
        {
            api = _apiProvider.GetApi();
        }
        catch (NvencUnavailableException ex)
        {
            return NativeEncoderStatus.NoDriver(ex.Message);
        }

        try
        {
            var device = _deviceProvider().D3D11Device;
            var h264 = TryConfigure(api, device.NativePointer, "h264", NvEncGuids.NV_ENC_CODEC_H264_GUID, out var h264Detail);
            if (!h264)
                return new NativeEncoderStatus(false, true, "H.264 smoke configuration failed: " + h264Detail, false);
            var av1 = probeAv1 && TryConfigure(api, device.NativePointer, "av1", NvEncGuids.NV_ENC_CODEC_AV1_GUID, out _);
            return new NativeEncoderStatus(true, true, av1 ? "H.264 and AV1 verified" : "H.264 verified", av1);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[nvenc] Smoke probe failed");
            return new NativeEncoderStatus(false, true, ex.GetType().Name + ": " + ex.Message, false);
        }
    }

    private bool TryConfigure(INvEncApi api, nint d3d11Device, string codec, Guid codecGuid, out string detail)
    {
        using var session = new NvencSession(api, _logger);
        try
        {
            session.Open(d3d11Device);
            var caps = session.QueryCapabilities(codecGuid, session.ListsCodec(codecGuid));
            var settings = NvencSessionConfig.Decide(codec, 1280, 720, 60, "medium", caps, null);
            session.Configure(settings);
            detail = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is NvEncException or NvencUnavailableException)
        {
            detail = ex.Message;
            return false;
        }
    }
}
