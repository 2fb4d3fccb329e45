/*
 * Stores settings per user, addressed by category and key, with values held as JSON. Single values
 * are read back as a nullable JsonElement and written as JSON text. A whole category reads back as
 * a key-to-element map, and the full VelveNoAppSettings object loads and saves in one call.
 */
using System.Collections.Generic;
using System.Text.Json;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;

public interface ISettingsStore
{
    Task<JsonElement?> GetAsync(
        string userId,
        string category,
        string key,
        CancellationToken ct = default);

    Task SetAsync(string userId,
        string category,
        string key,
        string valueJson,
        CancellationToken ct = default);

    Task<VelveNoAppSettings> GetAllAsync(
        string userId,
        CancellationToken ct = default);

    Task<Dictionary<string, JsonElement>> GetCategoryAsync(
        string userId,
        string category,
        CancellationToken ct = default);

    Task SaveAllAsync(
        string userId,
        VelveNoAppSettings settings,
        CancellationToken ct = default);
}
