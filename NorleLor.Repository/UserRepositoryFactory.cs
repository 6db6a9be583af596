/*
 * Hands out UserRepository instances that share the injected hasher. Each GetRepository call
 * builds a new repository with its own database context, and only the most recent one is kept and
 * disposed by Dispose, so earlier ones are the caller's to dispose.
 */
using NorleLor.Repository.Interfaces;
using NorleLor.Repository.Functions;
using NorleLor.Repository.Functions.Interfaces;

namespace NorleLor.Repository
{
    /// <summary>
    /// Implementation of the user repository factory interface
    /// </summary>
    public class UserRepositoryFactory : IUserRepositoryFactory
    {
        private IUserRepository _repository;
        private IHasher _hasher;


        public UserRepositoryFactory(IHasher hasher)
        {
            _hasher = hasher;
        }


        public IUserRepository GetRepository()
        {
            _repository = new UserRepository(_hasher);

            return _repository;
        }

        
        public void Dispose()
        {
            if(_repository != null)
            {
                _repository.Dispose();
                _repository = null;
            }
        }
    }
}
