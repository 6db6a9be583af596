/*
 * Generic Entity Framework Core repository in which each instance owns its own
 * ApplicationDbContext from construction until Dispose. Add, Delete and Update only stage changes
 * in that context's change tracker, and nothing reaches the database until CommitChangesAsync
 * calls SaveChangesAsync, so staging and committing must happen on the same instance. Several read
 * methods fall back to an empty array, null or an empty in-memory query once the context is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorleLor.Data.Context;
using NorleLor.Repository.Interfaces;

namespace NorleLor.Repository
{
    internal class NorleLorRepository<T> : IRepository<T> where T : class, new()
    {
        ApplicationDbContext? _dbContext;

        public NorleLorRepository()
        {
            _dbContext = new ApplicationDbContext();
        }

        public void Add(T entity)
        {
            _dbContext.Set<T>().Add(entity);
        }

        public void AddAll(IEnumerable<T> entities)
        {
            _dbContext.Set<T>().AddRange(entities);
        }

        public void Delete(T entity)
        {
            _dbContext.Set<T>().Remove(entity);
        }

        public void DeleteRange(IEnumerable<T> entities)
        {
            _dbContext.Set<T>().RemoveRange(entities);
        }

        public async Task<IEnumerable<T>> AllAsync()
        {
            if (_dbContext != null)
            {
                return await _dbContext.Set< T >().ToArrayAsync();
            }
            return new T[] { };
        }

        public async Task<IEnumerable<T>> FindAllAsync(System.Linq.Expressions.Expression<Func<T, bool>> predicate)
        {
            if (_dbContext != null)
            {
                return await _dbContext.Set<T>().Where(predicate).ToArrayAsync();
            }

            return new T[] { };
        }

        public IEnumerable<T> FindAll(System.Linq.Expressions.Expression<Func<T, bool>> predicate)
        {
            var data = _dbContext?.Set< T >().Where(predicate).ToArray();
            return data == null ? new T[] { } : data;
        }

        /// <summary>
        /// Returns the DbSet as IQueryable so callers can compose filters that EF Core translates
        /// into SQL; after disposal it is an empty in-memory list instead.
        /// </summary>
        public IQueryable<T> AsQueryable()
        {
            var q = _dbContext?.Set<T>().AsQueryable();
            return q == null ? new List<T>().AsQueryable() : q;
        }

        /// <summary>
        /// ToArrayAsync is EF Core's async extension, so the query must come from a live context's
        /// provider, such as AsQueryable here; an in-memory list query does not support it.
        /// </summary>
        public async  Task<IEnumerable<T>> ExecuteQueryAsync(IQueryable<T> query)
        {
            return await query.ToArrayAsync();
        }

        /// <summary>
        /// Returns the first entity matching the predicate, or null when none matches or the
        /// context is gone.
        /// </summary>
        public async Task<T> FindAsync(System.Linq.Expressions.Expression<Func<T, bool>> predicate)
        {
            T obj = null;
            if (_dbContext != null)
            {
                var entity = await _dbContext.Set<T>().FirstOrDefaultAsync(predicate);
                if (entity != null)
                {
                    return entity;
                }
            }

            return obj;
        }

        public T? Find(System.Linq.Expressions.Expression<Func<T, bool>> predicate)
        {
            return _dbContext == null ? default(T) : _dbContext.Set<T>().FirstOrDefault(predicate);
        }

        /// <summary>
        /// EF Core's Update attaches the entity and marks it Modified, so all its columns are
        /// written on the next CommitChangesAsync.
        /// </summary>
        public void Update(T entity)
        {
            _dbContext.Update(entity);
        }

        public void UpdateRange(IEnumerable<T> entities)
        {
            _dbContext?.UpdateRange(entities);
        }

        /// <summary>
        /// Clearing the field makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_dbContext != null)
            {
                _dbContext.Dispose();
                _dbContext = null;
            }
        }

        public async Task<int> CommitChangesAsync()
        {
            return await _dbContext.SaveChangesAsync();
        }

        public async Task<bool> AnyAsync()
        {
            return await _dbContext.Set<T>().AnyAsync();
        }

        public async Task<int> CountAsync(System.Linq.Expressions.Expression<Func<T, bool>> predicate)
        {
            return await _dbContext.Set<T>().CountAsync(predicate);
        }
    }
}
