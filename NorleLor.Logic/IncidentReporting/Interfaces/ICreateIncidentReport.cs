/*
 * Declares creating an incident report from an applied behaviour id, the pupil, other involved
 * pupils and a teacher id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorleLor.Logic.IncidentReporting.Interfaces
{
    public interface ICreateIncidentReport
    {
        Task<bool> CreateIncidentReportAsync(Guid appliedBehaviourId, Guid pupilId, IEnumerable<Guid> InvolvedPupils, Guid teacherId);
    }
}
