using VelveNo.Models.DTO;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;

/// <summary>
/// Builds the cloud-metadata DTO for a local match: ids → display names via the
/// catalog normalizer.
/// </summary>
public static class MatchCloudPayload
{
    /// <summary>
    /// Resolves the match to its cloud-facing DTO, substituting human-readable
    /// map and mode names for the device-local catalog IDs.
    /// </summary>
    public static async Task<MatchDto> BuildAsync(
        MatchRecord match, IGameMetadataNormalizer normalizer, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(match);
        ArgumentNullException.ThrowIfNull(normalizer);

        // The DTO starts from the device-local catalog IDs. Only non-empty map and mode values are
        // replaced with display names.
        var dto = match.ToDto();

        // Catalog-ID → display-name translation.
        if (!string.IsNullOrEmpty(match.MapName))
        {
            dto.MapName = await normalizer.GetMapDisplayNameAsync(match.Game, match.MapName, ct);
        }
        if (!string.IsNullOrEmpty(match.GameMode))
        {
            // The mode's display name also depends on ModeVariant, so the same mode ID can map to
            // different names.
            dto.GameMode = await normalizer.GetModeDisplayNameAsync(
                match.Game, match.GameMode, match.ModeVariant, ct);
        }

        return dto;
    }
}
