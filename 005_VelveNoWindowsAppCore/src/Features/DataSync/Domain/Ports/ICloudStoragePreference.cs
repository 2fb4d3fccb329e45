using System.Threading.Tasks;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Port for retrieving blob storage user capability retention preferences.
/// Implemented in the Presentation layer by accessing <c>IConfigProvider</c> configs.
/// </summary>
public interface ICloudStoragePreference
{
    /// <summary>
    /// Returns true if the storage keepInLibrary preference is enabled, false otherwise.
    /// </summary>
    Task<bool> KeepLibraryCopyAsync(System.Threading.CancellationToken ct = default);
}
