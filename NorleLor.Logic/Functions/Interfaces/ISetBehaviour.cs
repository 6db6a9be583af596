/*
 * Declares an obsolete single-behaviour setter that takes a behaviour id and returns success.
 */
using System;
using System.Threading.Tasks;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface ISetBehaviour
    {
        [Obsolete("Not currently in use. See SetBehavioursAsync in IEditBehaviour")]
        Task<bool> SetBehaviourAsync(Guid behaviourId);
    }
}
