/*
 * A user's support report: a reference, type and message, optional app, channel, OS, GPU, game and
 * install details, gzipped logs with their byte count, and when it was handled.
 */
using System;

namespace VelveNo.Models.Generated;

public sealed class SupportReport
{
    /// <summary>
    /// Each new report gets a fresh Guid at construction.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Reference { get; set; } = string.Empty;
    public int UserId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? AppVersion { get; set; }
    public string? Channel { get; set; }
    public string? OsBuild { get; set; }
    public string? Gpu { get; set; }
    public string? Game { get; set; }
    public string? InstallId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public byte[]? LogsGzip { get; set; }
    public int? LogsBytes { get; set; }
    public DateTime? HandledAtUtc { get; set; }
}
