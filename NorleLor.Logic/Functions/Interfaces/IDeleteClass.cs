/*
 * Declares deleting a class by id and reporting success as a bool.
 */
using System;
using System.Threading.Tasks;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface IDeleteClass
    {
        Task<bool> DeleteAsync(Guid id);
    }
}
