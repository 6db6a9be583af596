/*
 * Declares storing a given set of behaviours and a parameterless behaviour update, each reporting
 * success.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface IEditBehaviour
    {

        Task<bool> SetBehavioursAsync(IEnumerable<Behaviour> behaviours);

        Task<bool> UpdateBehavioursAsync();
    }
}
