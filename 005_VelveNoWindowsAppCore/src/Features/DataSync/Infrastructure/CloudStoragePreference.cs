/*
 * Decides whether a library copy should be kept by reading the effective settings JSON from the
 * config snapshot and taking its cloud storage flag. It falls back to true whenever that value is
 * absent or cannot be read.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure;

public sealed class CloudStoragePreference : ICloudStoragePreference
{
    private readonly IConfigFacade _configFacade;
    private readonly ILogger<CloudStoragePreference> _logger;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public CloudStoragePreference(IConfigFacade configFacade, ILogger<CloudStoragePreference> logger)
    {
        _configFacade = configFacade;
        _logger = logger;
    }

    public async Task<bool> KeepLibraryCopyAsync(CancellationToken ct = default)
    {
        try
        {
            var snapshot = await _configFacade.GetSnapshotAsync(ct);
            var settings = JsonSerializer.Deserialize<VelveNoAppSettings>(snapshot.EffectiveSettingsJson, JsonOptions);
            // A null result, a missing Storage section or an unset flag all give true.
            return settings?.Storage?.CloudStorageEnabled ?? true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and reaches the caller. Any other failure,
            // such as malformed JSON, is logged and treated as the default.
            _logger.LogWarning(ex, "Could not read the cloud storage setting; keeping library copies (the default)");
            return true;
        }
    }
}
