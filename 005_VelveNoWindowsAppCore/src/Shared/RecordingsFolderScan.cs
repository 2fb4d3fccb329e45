namespace VelveNo.WindowsApp.Core.Shared;

/// <summary>
/// The one way the app walks a folder for finished recordings. The
/// watcher's enumeration and its startup history comparison must use the same
/// attributes and recursion or they disagree on what is "already here".
/// </summary>
public static class RecordingsFolderScan
{
    /// <summary>
    /// A new instance on every call, so no caller can change the shared settings. Nothing is
    /// skipped by attribute, so hidden or system files still count as recordings, and unreadable
    /// folders are passed over instead of stopping the scan.
    /// </summary>
    public static EnumerationOptions Recursive() => new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.None,
        MatchType = MatchType.Win32
    };
}
