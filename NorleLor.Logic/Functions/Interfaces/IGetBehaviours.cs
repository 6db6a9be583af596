/*
 * Declares behaviour lookups by category, a variant filtered to active behaviours for a numeric
 * cohort, and detention groups looked up by behaviour id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface IGetBehaviours
    {
        Task<IEnumerable<Behaviour>> GetActiveBehavioursAsync(Guid categoryId, int cohortId);

        Task<IEnumerable<Behaviour>> GetBehavioursAsync(Guid categoryId);

        Task<IEnumerable<BehaviourDetentionGroup>> GetDetentionGroupsAsync(Guid behaviourId);
    }
}
