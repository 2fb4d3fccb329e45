using System.Text.Json;

namespace VelveNo.WindowsApp.Core.Features.Settings.Application;

/// <summary>
/// JSON serialization defaults for settings.
/// </summary>
internal static class JsonDefaults
{
    /// <summary>
    /// CamelCase must match the names used by category lookups and JSON pointer paths such as
    /// "/recording/autoRecord".
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };
}
