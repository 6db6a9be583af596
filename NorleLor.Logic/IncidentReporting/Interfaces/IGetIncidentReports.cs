/*
 * Aggregates saving, completing, deleting, option lookups and updating completed reports with
 * listing reports, checking that a report's pupil exists, building an event log from a report, and
 * converting comments to and from JSON.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.IncidentReporting;
using NorleLor.Models.Reporting;

namespace NorleLor.Logic.IncidentReporting.Interfaces
{
    public interface IGetIncidentReports : ISaveIncidentReport, ICompleteIncidentReport, IDeleteReport, IGetIncidentReportingOptions, IUpdateCompletedIncidentReport
    {
        Task<bool> PupilExists(IncidentReport report);

        Task<IEnumerable<IncidentReport>> GetIncidentReportsAsync();

        Task<EventLogReport> GenerateEventLog(IncidentReport report);

        IncidentReportComments GetCommentsFromJson(string commentsJson);

        string CommentsToJson(IncidentReportComments comments);
    }
}
