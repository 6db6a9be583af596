using System;

namespace NorleLor.Repository.Interfaces
{
    /// <summary>
    /// Interface for the identity user repository instantiation
    /// </summary>
    public interface IUserRepositoryFactory : IDisposable
    {
        /// <summary>
        /// Repositories handed out here are released by disposing the factory.
        /// </summary>
        IUserRepository GetRepository();
    }
}
