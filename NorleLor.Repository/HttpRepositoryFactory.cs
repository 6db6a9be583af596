/*
 * Creates HttpRepository instances behind IHttpRepository and disposes the one it last handed out
 * when the factory is disposed.
 */
using System;
using NorleLor.Repository.Interfaces;

namespace NorleLor.Repository
{
    public class HttpRepositoryFactory : IDisposable
    {
        IHttpRepository? _repository = null;

        public IHttpRepository GetRepository()
        {
            _repository = new HttpRepository();
            return _repository;
        }

        public void Dispose()
        {
            _repository?.Dispose();
        }
    }
}
