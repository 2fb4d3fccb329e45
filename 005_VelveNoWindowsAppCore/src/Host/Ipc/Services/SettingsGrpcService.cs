/*
 * Serves settings over gRPC: it returns stored or freshly defaulted user settings as JSON, returns
 * the config facade's snapshot with entitlement caps and clamped fields, applies path-based patch
 * operations, and reports GPU and capture capabilities. A patch passes two gates before anything
 * is written. ValidatePatchRequest checks the overall shape, the path validator then checks every
 * path, and only after both does SettingsApplicationService apply the ops. GPU capability answers
 * combine adapter facts from the D3D11 provider with the hardware-encoder gate, whose initial
 * probe must finish first. Capture capabilities come from process-local OS checks plus the WGC
 * probe.
 */
using System.Text.Json;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;
using VelveNo.WindowsApp.Core.Features.Settings.Application;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Settings.Infrastructure;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Gpu;
using VelveNo.WindowsApp.Core.Shared.Infrastructure.Gpu;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>
/// gRPC service for settings operations (user and entitlements settings).
/// </summary>
public sealed class SettingsGrpcService : SettingsService.SettingsServiceBase
{
    private readonly ISettingsStore _settingsStore;
    private readonly SettingsApplicationService _app;
    private readonly ISettingsPathValidator _pathValidator;
    private readonly SettingsSchemaBuilder _schemaBuilder;
    private readonly IConfigFacade _configFacade;
    private readonly ID3D11DeviceProvider _deviceProvider;
    private readonly EncoderProbe _encoderProbe;
    private readonly IHardwareEncoderGate _hardwareEncoderGate;
    private readonly ILogger<SettingsGrpcService> _logger;
    private readonly IWgcSupportProbe _wgcSupportProbe;

    // Bounds the wait for the initial hardware-encoder probe so the call does not
    // hang; on timeout the call returns UNAVAILABLE so the client can retry.
    private static readonly TimeSpan GpuProbeAwaitTimeout = TimeSpan.FromSeconds(5);

    public SettingsGrpcService(
        ISettingsStore settingsStore,
        SettingsApplicationService app,
        IEntitlementsProvider entitlementsProvider,
        IEffectiveSettingsProvider effectiveSettingsProvider,
        ISettingsPathValidator pathValidator,
        SettingsSchemaBuilder schemaBuilder,
        IConfigFacade configFacade,
        ID3D11DeviceProvider deviceProvider,
        EncoderProbe encoderProbe,
        IHardwareEncoderGate hardwareEncoderGate,
        ILogger<SettingsGrpcService> logger,
        IWgcSupportProbe? wgcSupportProbe = null)
    {
        _settingsStore = settingsStore;
        _app = app;
        _pathValidator = pathValidator;
        _schemaBuilder = schemaBuilder;
        _configFacade = configFacade;
        _deviceProvider = deviceProvider;
        _encoderProbe = encoderProbe;
        _hardwareEncoderGate = hardwareEncoderGate;
        _logger = logger;
        // When no probe is injected, the shared default instance is used, so the
        // capture-capability call never has to handle a missing probe.
        _wgcSupportProbe = wgcSupportProbe ?? DefaultWgcSupportProbe.Instance;
    }

    /// <summary>
    /// The user id is read from the request body here, not from the "user-id" header; a null id
    /// becomes the empty string. InitializeDefaultsAsync produces the settings, which are
    /// serialized with the same JsonDefaults options as GetAllSettings so both replies share one
    /// JSON shape.
    /// </summary>
    public override async Task<AllSettingsResponse> EnsureUserSettings(EnsureUserSettingsRequest request, ServerCallContext ctx)
    {
        var userId = request.UserId ?? string.Empty;
        var settings = await _app.InitializeDefaultsAsync(userId, ctx.CancellationToken);
        var settingsJson = JsonSerializer.Serialize(settings, JsonDefaults.Options);
        return new AllSettingsResponse { SettingsJson = settingsJson };
    }

    /// <summary>
    /// Reads what is stored for the user without creating defaults, unlike EnsureUserSettings.
    /// </summary>
    public override async Task<AllSettingsResponse> GetAllSettings(GetAllSettingsRequest request, ServerCallContext ctx)
    {
        var userId = request.UserId ?? string.Empty;
        var settings = await _settingsStore.GetAllAsync(userId, ctx.CancellationToken);
        var settingsJson = JsonSerializer.Serialize(settings, JsonDefaults.Options);
        return new AllSettingsResponse { SettingsJson = settingsJson };
    }

    public override async Task<EffectiveConfigResponse> GetEffectiveConfig(GetAllSettingsRequest request, ServerCallContext ctx)
    {
        var snapshot = await _configFacade.GetSnapshotAsync(ctx.CancellationToken);
        return new EffectiveConfigResponse
        {
            EffectiveSettingsJson = snapshot.EffectiveSettingsJson
        };
    }

    /// <summary>
    /// Copies the facade snapshot field by field into the protobuf message. The entitlement expiry
    /// is sent as whole seconds since the Unix epoch.
    /// </summary>
    public override async Task<ConfigSnapshot> GetConfigSnapshot(GetAllSettingsRequest request, ServerCallContext ctx)
    {
        var snapshot = await _configFacade.GetSnapshotAsync(ctx.CancellationToken);

        var response = new ConfigSnapshot
        {
            UserSettingsJson = snapshot.UserSettingsJson,
            EffectiveSettingsJson = snapshot.EffectiveSettingsJson,
            Caps = new EntitlementsCaps
            {
                MaxResolution = snapshot.Caps.MaxResolution,
                MaxFps = snapshot.Caps.MaxFps,
                AllowMic = snapshot.Caps.AllowMic,
                AllowControllerInput = snapshot.Caps.AllowControllerInput
            },
            EntitlementsExpiresAt = snapshot.EntitlementsExpiresAt.ToUnixTimeSeconds()
        };

        // Repeated protobuf fields have no setter, so clamped field names are appended after the
        // message is built.
        response.ClampedFields.AddRange(snapshot.ClampedFields);

        return response;
    }

    public override async Task<UpdateSettingsPatchResponse> UpdateSettingsPatch(
        UpdateSettingsPatchRequest request,
        ServerCallContext ctx)
    {
        // Identity comes from the "user-id" request header. A missing or empty header throws
        // Unauthenticated before any validation runs.
        var userId = GetAuthenticatedUserId(ctx);

        // Validate request
        if (!ValidatePatchRequest(request, out var validationError))
        {
            return new UpdateSettingsPatchResponse
            {
                Success = false,
                Reason = validationError
            };
        }

        // Success starts true and is cleared by any invalid path. Every bad path is collected, not
        // just the first, so the client gets all path errors in one reply. A path repeated in the
        // request appears only once in the dictionary.
        var response = new UpdateSettingsPatchResponse { Success = true };
        var pathErrors = new Dictionary<string, string>();

        // Validate all paths before modifying settings
        foreach (var op in request.Ops)
        {
            if (!_pathValidator.IsValidPath(op.Path, out var error))
            {
                pathErrors[op.Path] = error ?? "Invalid path";
                response.Success = false;
            }
        }

        // Return early if any paths are invalid
        if (!response.Success)
        {
            response.Reason = "One or more paths are invalid";
            foreach (var kvp in pathErrors)
            {
                response.PathErrors.Add(kvp.Key, kvp.Value);
            }
            return response;
        }

        try
        {
            // Runs only when every path has passed the validator, so no op is applied from a
            // partly invalid request. The application result's success flag, reason, clamped
            // paths, effective values and path errors are then copied onto the response.
            var result = await _app.PatchAsync(userId, request.Ops, ctx.CancellationToken);

            response.Success = result.Success;
            response.Reason = result.Reason ?? string.Empty;
            response.ClampedPaths.AddRange(result.ClampedPaths);

            // Convert effective values to protobuf values
            foreach (var kvp in result.EffectiveValues)
            {
                // Effective values arrive as JSON text and become protobuf Values. For example
                // "42" becomes a number and "true" becomes a bool; text that fails to parse is
                // returned as a string.
                response.EffectiveValues.Add(kvp.Key, JsonToProtobufValue(kvp.Value));
            }

            foreach (var kvp in result.PathErrors)
            {
                response.PathErrors.Add(kvp.Key, kvp.Value);
            }

            return response;
        }
        catch (Exception ex)
        {
            // Any exception from the patch, including a cancellation, is reported in-band as
            // Success=false with the exception message, not as a gRPC error status.
            _logger.LogError(ex, "Failed to apply settings patch for user {UserId}", userId);
            response.Success = false;
            response.Reason = $"Internal error: {ex.Message}";
            return response;
        }
    }

    /// <summary>
    /// Get authenticated user ID from gRPC metadata.
    /// </summary>
    private string GetAuthenticatedUserId(ServerCallContext ctx)
    {
        // GetValue yields null when the header is absent, which the empty check below covers.
        var userIdHeader = ctx.RequestHeaders.GetValue("user-id");
        if (string.IsNullOrEmpty(userIdHeader))
        {
            throw new RpcException(new Status(StatusCode.Unauthenticated, "No authenticated user"));
        }

        return userIdHeader;
    }

    /// <summary>
    /// Validate patch request for security and sanity.
    /// </summary>
    private bool ValidatePatchRequest(UpdateSettingsPatchRequest request, out string? error)
    {
        // Checks run in order, and the first failure sets the error and returns false, so only one
        // structural error is reported per request.
        error = null;

        // Check for empty operations
        if (request.Ops == null || request.Ops.Count == 0)
        {
            error = "No operations provided";
            return false;
        }

        // Prevent DoS via massive patches
        if (request.Ops.Count > 100)
        {
            // At most 100 ops are accepted; exactly 100 passes and 101 is rejected.
            error = $"Too many operations ({request.Ops.Count}). Maximum is 100";
            return false;
        }

        // Validate each operation
        foreach (var op in request.Ops)
        {
            // Path must not be empty
            if (string.IsNullOrWhiteSpace(op.Path))
            {
                error = "Empty path in operation";
                return false;
            }

            // Prevent root path modifications
            if (op.Path == "/" || op.Path == "")
            {
                // A bare "/" would target the whole settings document, so it is refused even
                // though it is not blank.
                error = "Root path operations are not allowed";
                return false;
            }

            // Limit path depth
            var depth = op.Path.Count(c => c == '/');
            // Depth is the count of '/' characters anywhere in the path. For example, "/a/b/c" has
            // depth 3, and a path with 11 slashes is rejected.
            if (depth > 10)
            {
                error = $"Path too deep: {op.Path} (max depth: 10)";
                return false;
            }

            // Must have actual operation (value or remove)
            switch (op.PayloadCase)
            {
                // None means the oneof was left unset by the client, with neither a value nor a
                // remove flag.
                case SettingsPatchOp.PayloadOneofCase.None:
                    error = $"Operation at {op.Path} has no payload (neither value nor remove)";
                    return false;
                case SettingsPatchOp.PayloadOneofCase.Value:
                    break;
                case SettingsPatchOp.PayloadOneofCase.Remove:
                    break;
                // Any oneof case other than the three listed is refused instead of being passed
                // on.
                default:
                    error = $"Operation at {op.Path} has unknown payload type";
                    return false;
            }
        }

        // True means only that the request is structurally sound; whether each path exists is
        // decided by the path validator afterwards.
        return true;
    }

    /// <summary>
    /// The schema builder works synchronously, so its result is wrapped in a completed task.
    /// </summary>
    public override Task<SettingsSchema> GetSettingsSchema(Empty request, ServerCallContext ctx)
    {
        var schema = _schemaBuilder.GetSchema();
        return Task.FromResult(schema);
    }

    private static Google.Protobuf.WellKnownTypes.Value JsonToProtobufValue(string json)
    {
        try
        {
            return Google.Protobuf.WellKnownTypes.Value.Parser.ParseJson(json);
        }
        catch
        {
            // Parse failure is swallowed so that one odd value cannot fail the whole patch
            // response.
            return new Google.Protobuf.WellKnownTypes.Value { StringValue = json };
        }
    }

    /// <summary>
    /// Adapter name, VRAM and generation are filled only when the provider is the concrete
    /// D3D11DeviceProvider. Encoder fields are filled only when a graphics device is present and
    /// the encoder gate's initial probe has completed.
    /// </summary>
    public override async Task<GpuCapabilitiesResponse> GetGpuCapabilities(Empty request, ServerCallContext ctx)
    {
        _logger.LogInformation("GPU capabilities query started");

        var response = new GpuCapabilitiesResponse();

        try
        {
            // Read adapter details and GPU generation from the D3D11 device provider
            if (_deviceProvider is D3D11DeviceProvider d3d11Provider)
            {
                response.GpuName = d3d11Provider.AdapterName ?? string.Empty;
                response.VramMb = d3d11Provider.AdapterVramMB;

                var gpuGen = d3d11Provider.GetGpuGeneration();
                response.GpuVendor = gpuGen.Vendor;
                response.GpuGeneration = gpuGen.Generation;
                response.SupportsAv1Hint = gpuGen.SupportsAv1Hint;

                _logger.LogInformation(
                    "GPU detected: {GpuName} ({Vendor}, {Generation}), AV1 hint: {SupportsAv1}",
                    response.GpuName, gpuGen.Vendor, gpuGen.Generation, gpuGen.SupportsAv1Hint);
            }

            // Matches only a provider that implements IGraphicsDeviceStatus and reports
            // IsAvailable false. The response then returns with GraphicsDeviceMissing set, keeping
            // any adapter fields already filled and leaving every encoder field at its default.
            if (_deviceProvider is IGraphicsDeviceStatus { IsAvailable: false } noDevice)
            {
                response.GraphicsDeviceMissing = true;
                _logger.LogInformation(
                    "GPU capabilities: no graphics device ({Reason})",
                    noDevice.UnavailableReason);
                return response;
            }

            // Wait a bounded time for the initial hardware-encoder probe; on timeout
            // return UNAVAILABLE so the client can retry.
            _hardwareEncoderGate.RequestRefreshIfDue();
            // A refresh is requested before waiting. The wait returns false if the initial probe
            // has not completed within GpuProbeAwaitTimeout, which is five seconds.
            var ready = await _hardwareEncoderGate.WaitForInitialProbeAsync(
                GpuProbeAwaitTimeout, ctx.CancellationToken).ConfigureAwait(false);
            if (!ready)
            {
                _logger.LogWarning(
                    "GPU capability query: initial hardware-encoder probe did not complete within {Timeout}",
                    GpuProbeAwaitTimeout);
                // Thrown inside the try; the RpcException catch below rethrows it unchanged, so
                // the client sees Unavailable rather than Internal.
                throw new RpcException(new Status(
                    StatusCode.Unavailable,
                    "Hardware encoder probe still running - retry"));
            }

            response.BestH264Encoder = _hardwareEncoderGate.BestEncoderName ?? string.Empty;
            response.HardwareEncodeAvailable = _hardwareEncoderGate.IsHardwareEncoderAvailable;
            // Blocked only when the gate recorded a tool start failure and no hardware encoder is
            // available. A start failure alongside an available hardware encoder does not count as
            // blocked.
            response.EncoderBlocked = _hardwareEncoderGate.ToolStartFailure is not null
                && !response.HardwareEncodeAvailable;

            // Skip the AV1 probe when the encoder is blocked.
            var av1 = _hardwareEncoderGate.Av1Support ??
                      (response.EncoderBlocked
                          ? new Av1EncoderSupport()
                          : await _encoderProbe.CheckAv1SupportAsync(ctx.CancellationToken));
            // The AV1 result comes from the gate's cached Av1Support when it has one. Otherwise a
            // blocked encoder gets a default-constructed Av1EncoderSupport, and only an unblocked
            // encoder triggers a fresh probe through EncoderProbe.
            response.SupportsAv1Verified = av1.IsSupported;
            response.Av1EncoderName = av1.EncoderName ?? string.Empty;

            _logger.LogInformation(
                "AV1 encoder verification: supported={Supported}, encoder={Encoder}",
                av1.IsSupported, av1.EncoderName);
            // An empty encoder name is logged as "none" to keep the log line readable.
            _logger.LogInformation(
                "H.264 encoder tier: {Encoder}, hardware={Hardware}, ffmpeg start refused={Blocked}",
                response.BestH264Encoder.Length > 0 ? response.BestH264Encoder : "none",
                response.HardwareEncodeAvailable,
                response.EncoderBlocked);

            return response;
        }
        catch (OperationCanceledException)
        {
            // Propagate cancellations unchanged.
            throw;
        }
        catch (RpcException)
        {
            // Keeps deliberate statuses such as Unavailable from being rewrapped as Internal by
            // the general catch.
            throw; // Re-throw gRPC exceptions
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to query GPU capabilities");
            // The client receives only a generic message; the exception details go to the log.
            throw new RpcException(new Status(StatusCode.Internal, "GPU capability probe failed"));
        }
    }

    /// <summary>
    /// OS build, audio isolation and minimum build are read outside the try, so a failure there
    /// propagates to the caller. Only a failing WGC probe is downgraded to wgc_supported=false.
    /// </summary>
    public override Task<CaptureCapabilitiesResponse> GetCaptureCapabilities(Empty request, ServerCallContext ctx)
    {
        // Process-local OS and probe facts only; no encoder probe.
        var response = new CaptureCapabilitiesResponse
        {
            OsBuild = OsBuildProbe.GetOsBuild(),
            ProcessAudioIsolation = ProcessAudioIsolationRequirement.IsSatisfied(),
            MinimumOsBuild = VelveNo.WindowsApp.Core.Shared.WindowsSupport.MinimumBuild,
        };

        try
        {
            response.WgcSupported = _wgcSupportProbe.IsSupported();
            _logger.LogInformation(
                "Capture capabilities: WGC supported={WgcSupported}, OS build={OsBuild}",
                response.WgcSupported, response.OsBuild);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WGC support probe failed; reporting wgc_supported=false");
            response.WgcSupported = false;
        }

        return Task.FromResult(response);
    }
}
