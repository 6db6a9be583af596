/*
 * Declares incident detail lookups: the outstanding report count, a teacher's name, a report's
 * lead-up events and its incident event, plus converting comments to and from a string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.IncidentReporting;

namespace NorleLor.Logic.IncidentReporting.Interfaces
{
    public interface IGetIncidentDetails
    {
        Task<int> GetOutstandingIncidentCount();

        Task<string> GetTeacherNameAsync(Guid teacherId);

        Task<IEnumerable<EventDetails>> GetLeadUpDetails(IncidentReport report);

        Task<EventDetails> GetIncidentDetails(IncidentReport report);

        string SerialiseComments(IncidentReportComments comments);

        IncidentReportComments DeserialiseComments(string comments);
    }
}
