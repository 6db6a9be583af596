/*
 * Combines the behaviour query, edit and setup contracts with fetching behaviour categories, so
 * one implementer serves them all.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface IGetBehaviourCategories : IGetBehaviours, IEditBehaviour, ISetupBehaviours
    {
        Task<IEnumerable<BehaviourCategory>> GetCategoriesAsync();
    }
}
