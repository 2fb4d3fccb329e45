/*
 * Defines the storage section for recordings as mutable properties, each with a default.
 * Attributes give units, inclusive numeric bounds and a fixed list of file naming patterns. The
 * default path comes from AppPaths.DefaultRecordingsRoot.
 */
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;
using VelveNo.WindowsApp.Core.Shared;

namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;

/// <summary>
/// Storage settings for recordings.
/// </summary>
[PartialUpdates(true)]
public sealed class StorageSettings
{
    [DisplayMetadata("Recordings Path", "Directory where recordings are saved")]
    public string RecordingsPath { get; set; } = AppPaths.DefaultRecordingsRoot;

    [DisplayMetadata("Auto Organize", "Automatically organize recordings into game folders")]
    public bool AutoOrganize { get; set; } = true;

    [DisplayMetadata("Auto Delete", "Automatically delete old recordings when space is low")]
    public bool AutoDelete { get; set; } = true;

    [DisplayMetadata("Cloud Storage", "Keep a copy of every match in cloud storage")]
    public bool CloudStorageEnabled { get; set; } = true;

    [DisplayMetadata("Delete After Sync", "Delete local recording files once fully synced to the cloud")]
    public bool DeleteAfterSync { get; set; }

    /// <summary>
    /// NumberBounds makes 10 and 1000 inclusive limits in GB; the default of 25 sits inside them.
    /// </summary>
    [DisplayMetadata("Max Storage", "Maximum storage space for recordings")]
    [Unit(SettingsUnit.GB)]
    [NumberBounds(10, 1000)]
    public int MaxStorageGB { get; set; } = 25;

    /// <summary>
    /// Bounded on its own, from 1 to 100 GB inclusive; the default of 5 sits within that range.
    /// </summary>
    [DisplayMetadata("Low Space Warning", "Show warning when free space drops below this")]
    [Unit(SettingsUnit.GB)]
    [NumberBounds(1, 100)]
    public int LowSpaceWarningGB { get; set; } = 5;

    /// <summary>
    /// The default is the first AllowedValues entry; the braced tokens are kept here as literal
    /// text.
    /// </summary>
    [DisplayMetadata("File Naming Pattern", "Pattern for naming recording files")]
    [AllowedValues("{game}_{mode}_{date}_{time}", "{game}_{timestamp}", "{date}_{game}_{time}", "{game}_{mode}_{date}_{time}_{match}", "{game}_{timestamp}_{match}")]
    public string FileNamingPattern { get; set; } = "{game}_{mode}_{date}_{time}";
}
