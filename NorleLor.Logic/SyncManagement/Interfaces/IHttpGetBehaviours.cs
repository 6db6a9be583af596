/*
 * Declares fetching behaviours, detention behaviours and detention groups, plus two setting flags:
 * step-down mode and whether all pupil events are consolidated.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.SyncManagement.Interfaces
{
    public interface IHttpGetBehaviours
    {
        Task<IEnumerable<Behaviour>> GetBehavioursAsync();

        Task<IEnumerable<Behaviour>> GetDetentionBehavioursAsync();

        Task<IEnumerable<BehaviourDetentionGroup>> GetDetentionGroupsAsync();

        Task<bool> GetStepDownModeAsync();

        Task<bool> GetIsConsolidateAllPupilEvents();

    }
}
