/*
 * Immutable record holding one support report's full detail for admin views, covering the user's
 * identity, message, client environment, log size and handling time.
 */
namespace VelveNo.Models.DTO.Admin;

/// <summary>
/// LogsBytes and HandledAtUtc are nullable, so a null value is kept distinct from zero or a
/// timestamp.
/// </summary>
public sealed record AdminSupportReportDetail(
    string Reference,
    DateTime CreatedAtUtc,
    string Type,
    Guid UserGuid,
    string UserName,
    string DisplayName,
    string Email,
    string Message,
    string AppVersion,
    string Channel,
    string OsBuild,
    string Gpu,
    string Game,
    string InstallId,
    int? LogsBytes,
    DateTime? HandledAtUtc);
