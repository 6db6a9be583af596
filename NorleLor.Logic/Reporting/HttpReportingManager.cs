/*
 * Wraps the injected IHttpVerbs to read the school's reports from the web API. Each method puts
 * its ids, section and date range into the segments of a relative route and awaits one typed
 * HttpGet, returning that call's result unchanged. No method checks the connection itself; callers
 * can ask HasConnection first. The segment order differs between routes, so a new report must copy
 * the exact order of the route it calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Logic.RemoteSignin.Interfaces;
using NorleLor.Logic.Reporting.Interfaces;
using NorleLor.Models.Reporting;
using NorleLor.Models.WebModels;

namespace NorleLor.Logic.Reporting
{
    /// <summary>
    /// Gets the school's reports of a class or a pupil from the web API.
    /// </summary>
    public class HttpReportingManager : IHttpGetOverview
    {
        /// <summary>
        /// Sends only the date part of each DateTime, so two times on the same day give the same
        /// route segment.
        /// </summary>
        private const string DATE_FORMAT = "yyyy-MM-dd";
        /// <summary>
        /// Does the HTTP work; the routes here are relative.
        /// </summary>
        private IHttpVerbs _verbs;

        public HttpReportingManager(IHttpVerbs verbs)
        {
            _verbs = verbs;
        }

        /// <summary>
        /// Only passes the question on to the verbs.
        /// </summary>
        public async Task<bool> HasConnection()
        {
            return await _verbs.HasConnectionAsync();
        }

        public async Task<ClassMetaViewModel> GetClassMetaAsync(Guid classId)
        {
            return await _verbs.HttpGet<ClassMetaViewModel>($"/reports/class/meta/{classId}");
        }

        /// <summary>
        /// The pupil route puts the section between the pupil id and the class id, and the dates
        /// last.
        /// </summary>
        public async Task<IEnumerable<YearOverView>> GetPupilAsync(Guid pupilId, int section, Guid classId, DateTime from, DateTime to)
        {
            return await _verbs.HttpGet<IEnumerable<YearOverView>>($"/reports/pupil/{pupilId}/{section}/{classId}/{from.ToString(DATE_FORMAT)}/{to.ToString(DATE_FORMAT)}");
        }

        /// <summary>
        /// Same as the pupil route without the pupil, and with the section right after the class
        /// id.
        /// </summary>
        public async Task<IEnumerable<YearOverView>> GetClassAsync(Guid classId, int section, DateTime from, DateTime to)
        {
            return await _verbs.HttpGet<IEnumerable<YearOverView>>($"/reports/class/{classId}/{section}/{from.ToString(DATE_FORMAT)}/{to.ToString(DATE_FORMAT)}");
        }

        /// <summary>
        /// Differs from GetClassAsync only by the "consolidated" route segment.
        /// </summary>
        public async Task<IEnumerable<YearOverView>> GetClassConsolidatedAsync(Guid classId, int section, DateTime @from, DateTime to)
        {
            return await _verbs.HttpGet<IEnumerable<YearOverView>>($"/reports/class/consolidated/{classId}/{section}/{from.ToString(DATE_FORMAT)}/{to.ToString(DATE_FORMAT)}");
        }

        /// <summary>
        /// Here the section is a string and comes first, the dates come next, and the class and
        /// pupil ids come last, in that order.
        /// </summary>
        public async Task<IEnumerable<ServiceEventLogReport>> GetEventLogs(string section, DateTime @from, DateTime to, Guid classId, Guid pupilId)
        {
            return await _verbs.HttpGet<IEnumerable<ServiceEventLogReport>>($"/reports/eventlogs/{section}/{from.ToString(DATE_FORMAT)}/{to.ToString(DATE_FORMAT)}/{classId}/{pupilId}");
        }

        /// <summary>
        /// Same segments as GetEventLogs under the "consolidated" route.
        /// </summary>
        public async Task<IEnumerable<ServiceEventLogReport>> GetEventConsolidatedLogs(string section, DateTime @from, DateTime to, Guid classId, Guid pupilId)
        {
            return await _verbs.HttpGet<IEnumerable<ServiceEventLogReport>>($"/reports/eventlogs/consolidated/{section}/{from.ToString(DATE_FORMAT)}/{to.ToString(DATE_FORMAT)}/{classId}/{pupilId}");
        }

        /// <summary>
        /// Class id first, then the dates.
        /// </summary>
        public async Task<PupilScore> GetTopScorerAsync(DateTime from, DateTime to, Guid classId)
        {
            return await _verbs.HttpGet<PupilScore>($"/reports/topscorer/{classId}/{from.ToString(DATE_FORMAT)}/{to.ToString(DATE_FORMAT)}");
        }

        public async Task<PupilScore> GetClassTotalScore(DateTime from, DateTime to, Guid classId)
        {
            return await _verbs.HttpGet<PupilScore>($"/reports/classtotal/{classId}/{from.ToString(DATE_FORMAT)}/{to.ToString(DATE_FORMAT)}");
        }

        /// <summary>
        /// Pupil id comes before class id in this route.
        /// </summary>
        public async Task<PupilScore> GetTopPupilScoreAsync(DateTime from, DateTime to, Guid pupilId, Guid classId)
        {
            return await _verbs.HttpGet<PupilScore>($"/reports/toppupilscore/{pupilId}/{classId}/{from.ToString(DATE_FORMAT)}/{to.ToString(DATE_FORMAT)}");
        }

        /// <summary>
        /// Takes only the pupil id and dates; no class narrows it.
        /// </summary>
        public async Task<PupilScore> GetPupilTotalScore(DateTime from, DateTime to, Guid pupilId)
        {
            return await _verbs.HttpGet<PupilScore>($"/reports/pupiltotal/{pupilId}/{from.ToString(DATE_FORMAT)}/{to.ToString(DATE_FORMAT)}");
        }

        /// <summary>
        /// Looked up through a class id, with no dates.
        /// </summary>
        public async Task<SchoolDetails> GetSchoolDetails(Guid classId)
        {
            return await _verbs.HttpGet<SchoolDetails>($"/reports/school/{classId}");
        }
    }
}
