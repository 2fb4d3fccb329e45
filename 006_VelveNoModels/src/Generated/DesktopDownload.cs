/*
 * Logs one desktop download by channel and version, flagged as automated or internal, with its
 * creation time.
 */
using System;

namespace VelveNo.Models.Generated;

public sealed class DesktopDownload
{
    public long Id { get; set; }

    public string Channel { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public bool IsAutomated { get; set; }

    public bool IsInternal { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
