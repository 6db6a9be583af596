/*
 * Creates a new NorleLorRepository for entity type T on each GetRepository call and, when
 * disposed, disposes the last repository it returned.
 */
using System;
using NorleLor.Repository.Interfaces;

namespace NorleLor.Repository
{
    public class RepositoryFactory< T > : IDisposable where T: class, new()
    {
        IRepository<T>? _repository = null;

        public IRepository<T> GetRepository()
        {
            _repository = new NorleLorRepository<T>();
            return _repository;
        }

        public void Dispose()
        {
            _repository?.Dispose();
        }
    }
}
