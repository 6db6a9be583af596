/*
 * Declares fetching incident reporting option lists: triggers, motives, actions, locations and
 * restraint dropdowns; Action here is the model type, since System is not imported.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.IncidentReporting;

namespace NorleLor.Logic.IncidentReporting.Interfaces
{
    public interface IGetIncidentReportingOptions
    {
        Task<IEnumerable<Trigger>> GetTriggersAsync();

        Task<IEnumerable<Motive>> GetMotivesAsync();

        Task<IEnumerable<Action>> GetActionsAsync();

        Task<IEnumerable<Location>> GetLocationsAsync();

        Task<IEnumerable<PhysicalRestraintDropdownItem>> GetPhysicalDropdownsAsync();
    }
}
