using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace NorleLor.Repository.Interfaces
{
    /// <summary>
    /// Repository base pattern interface
    /// </summary>
    public interface IRepository<T> : IDisposable where T : class, new()
    {
        //simple adds, deletes and updates
        void Add(T entity);

        void AddAll(IEnumerable<T> entities);

        void Delete(T entity);

        void DeleteRange(IEnumerable<T> entities);

        Task<T> FindAsync(Expression<Func<T, bool>> predicate);

        T Find(Expression<Func<T, bool>> predicate);

        void Update(T entity);

        void UpdateRange(IEnumerable<T> entities);

        /// <summary>
        /// Prepares query from repository for execution. Query
        /// should be materialized by using ToList() to ToArray()
        /// </summary>
        IQueryable<T> AsQueryable();

        /// <summary>
        /// Runs a query built from AsQueryable and returns its results asynchronously.
        /// </summary>
        Task<IEnumerable<T>> ExecuteQueryAsync(IQueryable<T> query);

        Task<bool> AnyAsync();

        Task<IEnumerable<T>> FindAllAsync(Expression<Func<T, bool>> predicate);

        IEnumerable<T> FindAll(Expression<Func<T, bool>> predicate);

        Task<IEnumerable<T>> AllAsync();
        
        /// <summary>
        /// Completes with an int whose meaning the implementation defines.
        /// </summary>
        Task<int> CommitChangesAsync();

        Task<int> CountAsync(Expression<Func<T, bool>> predicate);
    }
}
