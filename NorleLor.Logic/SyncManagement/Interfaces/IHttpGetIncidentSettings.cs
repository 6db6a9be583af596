/*
 * Declares five asynchronous reads with no parameters, each yielding a sequence of one
 * incident-reporting model type.
 */
using System;
using System.Collections.Generic;
using NorleLor.Models.IncidentReporting;
using System.Threading.Tasks;
using Action = NorleLor.Models.IncidentReporting.Action;

namespace NorleLor.Logic.SyncManagement.Interfaces
{
    public interface IHttpGetIncidentSettings
    {
        Task<IEnumerable<Location>> GetLocationsAsync();
        Task<IEnumerable<Trigger>> GetTriggersAsync();
        Task<IEnumerable<Motive>> GetMotivesAsync();
        /// <summary>
        /// Action here is the aliased incident-reporting model, not System.Action, which the System
        /// import would otherwise make ambiguous.
        /// </summary>
        Task<IEnumerable<Action>> GetActionsAsync();
        Task<IEnumerable<PhysicalRestraintDropdownItem>> GetPhysicalDropdownsAsync();
    }
}
