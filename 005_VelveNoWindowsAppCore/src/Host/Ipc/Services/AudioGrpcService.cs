/*
 * Exposes audio endpoint data over gRPC. Unary calls list render and capture devices, report the
 * default endpoints and read one device's peak, volume and mute state. Two server-streaming calls
 * push device-change events and periodic level samples. Every device lookup goes through the
 * injected IAudioDeviceManager, and the static converters at the end map NAudio devices and enums
 * onto the contract messages. Most unary failures are logged and rethrown as RpcException with
 * StatusCode.Internal. The streaming calls attach their handlers and buffers as locals for one
 * call only, and run until the linked call/host token ends them.
 */
using Grpc.Core;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using NAudio.CoreAudioApi;

using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

using System.Threading.Channels;
using DataFlow = VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DataFlow;
using DeviceState = VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DeviceState;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>
/// No per-call state is kept in fields: each subscription's queue and event handlers are locals, so
/// concurrent subscribers never share a buffer.
/// </summary>
public sealed class AudioGrpcService : AudioService.AudioServiceBase
{
    private readonly ILogger<AudioGrpcService> _logger;
    private readonly IAudioDeviceManager _deviceManager;
    /// <summary>
    /// May be null because the constructor defaults it; only the two streaming calls use it,
    /// passing it to GrpcStreamLifetime.Link.
    /// </summary>
    private readonly IHostApplicationLifetime? _lifetime;

    // Per-subscriber buffer of pending DeviceChange events. Bounded to protect
    // against a slow/stalled IPC subscriber holding the COM handler thread.
    internal const int DeviceChangeQueueCapacity = 64;

    public AudioGrpcService(
        ILogger<AudioGrpcService> logger,
        IAudioDeviceManager deviceManager,
        IHostApplicationLifetime? lifetime = null)
    {
        _logger = logger;
        _deviceManager = deviceManager;
        _lifetime = lifetime;
    }

    public override async Task<GetRenderDevicesResponse> GetRenderDevices(
        GetRenderDevicesRequest request,
        ServerCallContext context)
    {
        try
        {
            _logger.LogTrace("Getting render devices");
            // The list and the default are fetched separately, so IsDefault is worked out by
            // matching the list's Id against the default device's ID.
            var devices = await _deviceManager.GetRenderDevicesAsync(context.CancellationToken);
            var defaultDevice = await _deviceManager.GetDefaultRenderDeviceAsync(context.CancellationToken);

            var response = new GetRenderDevicesResponse();

            foreach (var device in devices)
            {
                // With no default device, defaultDevice?.ID is null, so IsDefault stays false for
                // every entry that has a non-null Id. Entries built here carry the fixed 48000 Hz,
                // 2-channel, 16-bit format, not the device's real mix format.
                response.Devices.Add(ConvertToProtoDevice(device, device.Id == defaultDevice?.ID));
            }

            _logger.LogTrace("Found {Count} render devices", response.Devices.Count);
            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get render devices");
            // Only the exception message reaches the client; the stack trace stays in the log. A
            // cancelled call also lands here and surfaces as Internal, because
            // OperationCanceledException is caught as a plain Exception.
            throw new RpcException(new Status(StatusCode.Internal, ex.Message));
        }
    }

    public override async Task<GetCaptureDevicesResponse> GetCaptureDevices(
        GetCaptureDevicesRequest request,
        ServerCallContext context)
    {
        try
        {
            _logger.LogTrace("Getting capture devices");
            var devices = await _deviceManager.GetCaptureDevicesAsync(context.CancellationToken);
            var defaultDevice = await _deviceManager.GetDefaultCaptureDeviceAsync(context.CancellationToken);

            var response = new GetCaptureDevicesResponse();

            foreach (var device in devices)
            {
                response.Devices.Add(ConvertToProtoDevice(device, device.Id == defaultDevice?.ID));
            }

            _logger.LogTrace("Found {Count} capture devices", response.Devices.Count);
            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get capture devices");
            throw new RpcException(new Status(StatusCode.Internal, ex.Message));
        }
    }

    public override async Task<GetDefaultRenderDeviceResponse> GetDefaultRenderDevice(
        GetDefaultRenderDeviceRequest request,
        ServerCallContext context)
    {
        try
        {
            _logger.LogTrace("Getting default render device");
            var device = await _deviceManager.GetDefaultRenderDeviceAsync(context.CancellationToken);

            // A missing default is not an error: the response goes back with Device unset, so
            // clients must test for its presence.
            if (device == null)
            {
                return new GetDefaultRenderDeviceResponse();
            }

            // Unlike the list path, this conversion reads the endpoint's actual mix format when
            // one is available.
            return new GetDefaultRenderDeviceResponse
            {
                Device = ConvertToProtoMMDevice(device, isDefault: true)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get default render device");
            throw new RpcException(new Status(StatusCode.Internal, ex.Message));
        }
    }

    public override async Task<GetDefaultCaptureDeviceResponse> GetDefaultCaptureDevice(
        GetDefaultCaptureDeviceRequest request,
        ServerCallContext context)
    {
        try
        {
            _logger.LogTrace("Getting default capture device");
            var device = await _deviceManager.GetDefaultCaptureDeviceAsync(context.CancellationToken);

            if (device == null)
            {
                return new GetDefaultCaptureDeviceResponse();
            }

            return new GetDefaultCaptureDeviceResponse
            {
                Device = ConvertToProtoMMDevice(device, isDefault: true)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get default capture device");
            throw new RpcException(new Status(StatusCode.Internal, ex.Message));
        }
    }

    public override Task<SetDefaultDeviceResponse> SetDefaultDevice(
        SetDefaultDeviceRequest request,
        ServerCallContext context)
    {
        try
        {
            _logger.LogInformation("Setting default device: {DeviceId} for {DataFlow}",
                request.DeviceId, request.DataFlow);

            return Task.FromResult(new SetDefaultDeviceResponse
            {
                Success = false,
                ErrorMessage = "Setting default device is not currently implemented"
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set default device");
            return Task.FromResult(new SetDefaultDeviceResponse
            {
                Success = false,
                ErrorMessage = ex.Message
            });
        }
    }

    public override async Task SubscribeToDeviceChanges(
        SubscribeToDeviceChangesRequest request,
        IServerStreamWriter<DeviceChangeEvent> responseStream,
        ServerCallContext context)
    {
        _logger.LogInformation("Client subscribed to device changes");

        // Bounded queue decouples the IMMNotificationClient callback (which must
        // never block) from gRPC serialization. DropOldest favors fresh device
        // state over backlogged events when a subscriber is slow.
        var queue = Channel.CreateBounded<DeviceChangeEvent>(new BoundedChannelOptions(DeviceChangeQueueCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest
        });

        // TryWrite never waits. Once the finally block completes the writer, it returns false and
        // late events are discarded. A null DeviceId becomes an empty string because protobuf
        // string fields reject null.
        void OnDefaultChanged(object? sender, DefaultDeviceChangedEventArgs e) =>
            queue.Writer.TryWrite(new DeviceChangeEvent
            {
                DefaultChanged = new DefaultDeviceChanged
                {
                    DataFlow = ConvertDataFlow(e.DataFlow),
                    DeviceId = e.DeviceId ?? string.Empty
                }
            });

        void OnDeviceStateChanged(object? sender, DeviceStateChangedEventArgs e) =>
            queue.Writer.TryWrite(new DeviceChangeEvent
            {
                StateChanged = new DeviceStateChanged
                {
                    DeviceId = e.DeviceId ?? string.Empty,
                    NewState = ConvertDeviceState(e.NewState)
                }
            });

        // Link the call token with the host's stopping token so the loop below
        // unblocks (instead of hanging) when the service shuts down.
        using var ctsLinked = GrpcStreamLifetime.Link(context, _lifetime);
        // Handlers are attached only after the queue and the linked token exist, so no event can
        // arrive with nowhere to go. Changes that happen before this line are never reported to
        // this subscriber.
        _deviceManager.DefaultDeviceChanged += OnDefaultChanged;
        _deviceManager.DeviceStateChanged += OnDeviceStateChanged;

        try
        {
            // Cancelling the linked token makes ReadAllAsync throw OperationCanceledException,
            // which the first catch treats as a normal unsubscribe.
            await foreach (var evt in queue.Reader.ReadAllAsync(ctsLinked.Token))
            {
                // Enrich new-default events with friendly name/format details
                // so clients can update their cache without a second round-trip.
                if (evt.DefaultChanged is { } changed && !string.IsNullOrEmpty(changed.DeviceId))
                {
                    await AddDeviceDetailsAsync(changed, ctsLinked.Token);
                }

                // All writes come from this single loop, which keeps to gRPC's rule of one pending
                // write per stream.
                await responseStream.WriteAsync(evt);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Client unsubscribed from device changes");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // Write failures of these two types end the call quietly at Information level; any
            // other exception type propagates out to gRPC.
            _logger.LogInformation(ex, "Device change stream closed while writing");
        }
        finally
        {
            // Handlers are detached before the writer is completed, so no new callbacks start
            // against a finished queue. This finally also runs before the using-scoped token is
            // disposed.
            _deviceManager.DefaultDeviceChanged -= OnDefaultChanged;
            _deviceManager.DeviceStateChanged -= OnDeviceStateChanged;
            queue.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Fills in the event's Device field in place. Lookup errors are logged and the event still
    /// goes out without details. Cancellation is rethrown so the subscription loop ends through its
    /// OperationCanceledException catch.
    /// </summary>
    private async Task AddDeviceDetailsAsync(DefaultDeviceChanged changed, CancellationToken ct)
    {
        try
        {
            var device = await _deviceManager.GetDeviceByIdAsync(changed.DeviceId, ct);
            if (device != null)
            {
                changed.Device = ConvertToProtoMMDevice(device, isDefault: true);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not read details for new default device {DeviceId}", changed.DeviceId);
        }
    }

    public override async Task<GetAudioLevelsResponse> GetAudioLevels(
        GetAudioLevelsRequest request,
        ServerCallContext context)
    {
        try
        {
            _logger.LogTrace("Getting audio levels for device: {DeviceId}",
                string.IsNullOrEmpty(request.DeviceId) ? "default" : request.DeviceId);

            MMDevice? device;
            // An empty id selects the default render device, never the default capture device, so
            // a microphone meter needs an explicit id.
            if (string.IsNullOrEmpty(request.DeviceId))
            {
                device = await _deviceManager.GetDefaultRenderDeviceAsync(context.CancellationToken);
            }
            else
            {
                device = await _deviceManager.GetDeviceByIdAsync(request.DeviceId, context.CancellationToken);
            }

            // An unknown id yields an empty response with zero levels and IsMuted false, whereas
            // StreamAudioLevels answers the same case with NotFound. When the meter or volume
            // interface is null, the values fall back to 0 and unmuted.
            if (device == null)
            {
                return new GetAudioLevelsResponse();
            }

            // Get basic audio levels
            var response = new GetAudioLevelsResponse
            {
                PeakLevel = device.AudioMeterInformation?.MasterPeakValue ?? 0.0f,
                MasterVolume = device.AudioEndpointVolume?.MasterVolumeLevelScalar ?? 0.0f,
                IsMuted = device.AudioEndpointVolume?.Mute ?? false
            };

            // AverageLevel is not directly available; use peak as approximation
            response.AverageLevel = response.PeakLevel * 0.7f; // Arbitrary factor for demo

            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get audio levels");
            throw new RpcException(new Status(StatusCode.Internal, ex.Message));
        }
    }

    public override async Task StreamAudioLevels(
        StreamAudioLevelsRequest request,
        IServerStreamWriter<AudioLevelsResponse> responseStream,
        ServerCallContext context)
    {
        // Zero or negative requests become 100 ms, then the value is clamped to 50..250. For
        // example, 0 gives 100, 10 gives 50, 120 stays 120, and 1000 gives 250.
        var intervalMs = Math.Clamp(request.IntervalMs > 0 ? request.IntervalMs : 100, 50, 250);

        _logger.LogInformation("Streaming audio levels for device: {DeviceId}, interval: {Interval}ms",
            string.IsNullOrEmpty(request.DeviceId) ? "default" : request.DeviceId,
            intervalMs);

        try
        {
            MMDevice? device;
            if (string.IsNullOrEmpty(request.DeviceId))
            {
                device = await _deviceManager.GetDefaultRenderDeviceAsync(context.CancellationToken);
            }
            else
            {
                device = await _deviceManager.GetDeviceByIdAsync(request.DeviceId, context.CancellationToken);
            }

            if (device == null)
            {
                _logger.LogWarning("Device not found for streaming levels");
                // This RpcException passes through the RpcException catch below unchanged, so the
                // client sees NotFound rather than Internal.
                throw new RpcException(new Status(StatusCode.NotFound, "Device not found"));
            }

            // The device lookup above honours only the call token; the host's stopping token takes
            // effect from here on.
            using var ctsLinked = GrpcStreamLifetime.Link(context, _lifetime);
            // The device is resolved once, so if the system default changes mid-stream, sampling
            // continues on the originally chosen endpoint.
            while (!ctsLinked.Token.IsCancellationRequested)
            {
                try
                {
                    var peakLevel = device.AudioMeterInformation?.MasterPeakValue ?? 0.0f;
                    var masterVolume = device.AudioEndpointVolume?.MasterVolumeLevelScalar ?? 0.0f;
                    var isMuted = device.AudioEndpointVolume?.Mute ?? false;

                    var response = new AudioLevelsResponse
                    {
                        PeakLevel = peakLevel,
                        AverageLevel = peakLevel * 0.7f, // Arbitrary factor for demo
                        MasterVolume = masterVolume,
                        IsMuted = isMuted,
                        TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };

                    // A failing WriteAsync is caught like a read error, so after a broken write
                    // the loop keeps going until the token ends it.
                    await responseStream.WriteAsync(response);
                }
                catch (Exception ex)
                {
                    // Log error but continue streaming
                    _logger.LogWarning(ex, "Error reading audio levels, continuing...");
                }

                // The delay follows each sample, so the period is the interval plus the sampling
                // and write time. At 100 ms that gives at most about ten samples a second.
                // Cancellation surfaces here as OperationCanceledException and ends the stream
                // normally.
                await Task.Delay(intervalMs, ctsLinked.Token);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Audio levels streaming cancelled for device: {DeviceId}",
                string.IsNullOrEmpty(request.DeviceId) ? "default" : request.DeviceId);
        }
        catch (RpcException)
        {
            // Rethrown as is so status codes set above, such as NotFound, are not rewrapped as
            // Internal.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stream audio levels");
            throw new RpcException(new Status(StatusCode.Internal, ex.Message));
        }
    }

    private static AudioDevice ConvertToProtoDevice(AudioDeviceInfo device, bool isDefault)
    {
        // Because list entries always get this fixed format, a device's Format can differ between
        // the list responses and the default-device or change-event responses.
        return new AudioDevice
        {
            Id = device.Id,
            FriendlyName = device.FriendlyName,
            Description = device.DeviceDescription ?? string.Empty,
            State = ConvertDeviceState(device.State),
            IsDefault = isDefault,
            Format = new AudioFormat
            {
                // Note: AudioDeviceInfo doesn't have format info, using defaults
                SampleRate = 48000,
                Channels = 2,
                BitsPerSample = 16
            }
        };
    }

    private static AudioDevice ConvertToProtoMMDevice(MMDevice device, bool isDefault)
    {
        // MixFormat is read through the device's AudioClient. When either is null, the same 48000
        // Hz, 2-channel, 16-bit fallback used for list entries applies.
        var format = device.AudioClient?.MixFormat;
        // Description comes from DeviceFriendlyName here, but from DeviceDescription in the list
        // path.
        var protoDevice = new AudioDevice
        {
            Id = device.ID,
            FriendlyName = device.FriendlyName,
            Description = device.DeviceFriendlyName,
            State = ConvertDeviceState(device.State),
            IsDefault = isDefault
        };

        protoDevice.Format = format is null ? new AudioFormat
        {
            SampleRate = 48000,
            Channels = 2,
            BitsPerSample = 16
        } : new AudioFormat
        {
            SampleRate = format.SampleRate,
            Channels = format.Channels,
            BitsPerSample = format.BitsPerSample
        };

        return protoDevice;
    }

    private static DeviceState ConvertDeviceState(NAudio.CoreAudioApi.DeviceState state)
    {
        // The four single NAudio states map one to one. Any other value, such as a combination of
        // state flags, becomes Unspecified instead of throwing.
        return state switch
        {
            NAudio.CoreAudioApi.DeviceState.Active => DeviceState.Active,
            NAudio.CoreAudioApi.DeviceState.Disabled => DeviceState.Disabled,
            NAudio.CoreAudioApi.DeviceState.NotPresent => DeviceState.NotPresent,
            NAudio.CoreAudioApi.DeviceState.Unplugged => DeviceState.Unplugged,
            _ => DeviceState.Unspecified
        };
    }

    private static DataFlow ConvertDataFlow(NAudio.CoreAudioApi.DataFlow dataFlow)
    {
        // Render and Capture map directly; NAudio's All value and anything unrecognised become
        // Unspecified.
        return dataFlow switch
        {
            NAudio.CoreAudioApi.DataFlow.Render => DataFlow.Render,
            NAudio.CoreAudioApi.DataFlow.Capture => DataFlow.Capture,
            _ => DataFlow.Unspecified
        };
    }

}
