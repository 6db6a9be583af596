/*
 * Declares one parameterless asynchronous behaviour setup step.
 */
using System.Threading.Tasks;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface ISetupBehaviours
    {
        Task SetupAsync();
    }
}
