/*
 * Generic asynchronous CRUD for reference-type entities with int ids, where GetByIdAsync may yield
 * null.
 */
namespace VelveNo.Core.Interfaces
{
    public interface IRepository<T> where T : class
    {
        Task<T?> GetByIdAsync(int id);
        Task<IEnumerable<T>> GetAllAsync();
        Task AddAsync(T entity);
        Task UpdateAsync(T entity);
        Task DeleteAsync(int id);
    }
}
