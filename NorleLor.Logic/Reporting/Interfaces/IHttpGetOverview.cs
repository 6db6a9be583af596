/*
 * Declares overview queries for reporting: a connection check, class metadata, school details,
 * year overviews for a pupil or a class with consolidated variants, event logs, and top and total
 * scores over a date range. The year overview methods take the section as an int, while both event
 * log methods take it as a string, so a caller must supply the section in the form each method
 * expects.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.Reporting;
using NorleLor.Models.WebModels;

namespace NorleLor.Logic.Reporting.Interfaces
{
    public interface IHttpGetOverview
    {
        Task<bool> HasConnection();

        Task<ClassMetaViewModel> GetClassMetaAsync(Guid classId);

        Task<IEnumerable<YearOverView>> GetPupilAsync(Guid pupilId, int section, Guid classId, DateTime from, DateTime to);

        Task<IEnumerable<YearOverView>> GetClassAsync(Guid classId, int section, DateTime from, DateTime to);

        Task<IEnumerable<YearOverView>> GetClassConsolidatedAsync(Guid classId, int section, DateTime @from, DateTime to);

        Task<IEnumerable<ServiceEventLogReport>> GetEventLogs(string section, DateTime @from, DateTime to, Guid classId, Guid pupilId);

        Task<IEnumerable<ServiceEventLogReport>> GetEventConsolidatedLogs(string section, DateTime @from, DateTime to, Guid classId, Guid pupilId);

        Task<PupilScore> GetTopScorerAsync(DateTime from, DateTime to, Guid classId);

        Task<PupilScore> GetClassTotalScore(DateTime from, DateTime to, Guid classId);


        Task<PupilScore> GetTopPupilScoreAsync(DateTime from, DateTime to, Guid pupilId, Guid classId);

        Task<PupilScore> GetPupilTotalScore(DateTime from, DateTime to, Guid pupilId);

        Task<SchoolDetails> GetSchoolDetails(Guid classId);
    }
}
