namespace VelveNo.WindowsApp.Core.Shared.Application;

/// <summary>
/// Storage:Cleanup settings. <see cref="DisableDeletion"/> is the local-deletion kill switch:
/// cleanup still runs its checks but deletes no file.
/// </summary>
public sealed class StorageCleanupOptions
{
    public bool DisableDeletion { get; set; }
}
