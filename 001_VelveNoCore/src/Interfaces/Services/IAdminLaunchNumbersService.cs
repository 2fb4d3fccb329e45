using VelveNo.Models.DTO.Admin;

namespace VelveNo.Core.Interfaces.Services
{
    /// <summary>
    /// Reads the launch numbers for the admin launch-numbers checklist.
    /// </summary>
    public interface IAdminLaunchNumbersService
    {
        /// <summary>
        /// Takes no filter: the checklist always reads the same fixed set of numbers.
        /// </summary>
        Task<AdminLaunchNumbers> ReadAsync(CancellationToken cancellationToken);
    }
}
