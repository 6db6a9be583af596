/*
 * Declares fetching event log entries for a class and a set of students within a date range.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.Reporting;

namespace NorleLor.Logic.Reporting.Interfaces
{
    public interface IEventLog
    {
        Task<IEnumerable<EventLogReport>> GetEventLogAsync(DateTime @from, DateTime to, Guid classId, IEnumerable<Guid> studentIds);
    }
}
