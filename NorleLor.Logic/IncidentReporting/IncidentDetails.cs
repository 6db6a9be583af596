/*
 * Gives callers the details of incidents: the number still outstanding, teacher names, and the
 * JSON text stored on reports turned into objects and back. The outstanding count adds the locally
 * stored incomplete reports to a count fetched through the injected HTTP client. The parsing
 * methods fall back to empty objects when the stored text is missing or cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NorleLor.Repository;
using NorleLor.Repository.Interfaces;
using NorleLor.Models.IncidentReporting;
using NorleLor.Logic.IncidentReporting.Interfaces;
using NorleLor.Logic.RemoteSignin.Interfaces;

namespace NorleLor.Logic.IncidentReporting
{
    public class IncidentDetails : IGetIncidentDetails
    {
        private IUserRepositoryFactory _userRepositoryFactory;
        private IHttpVerbs _httpClient;
        public IncidentDetails(
            IHttpVerbs httpClient,
            IUserRepositoryFactory factory)
        {
            _httpClient = httpClient;
            _userRepositoryFactory = factory;
        }
        
        public async Task<int> GetOutstandingIncidentCount()
        {
            int localCount = await IncidentData.getOutstandingIncidentCounts();
            // The remote count comes from the injected IHttpVerbs. With AuthenticationManager as
            // that client, a token that cannot be refreshed yields default(int), so the total is
            // then only the local count.
            int remoteCount = await _httpClient.HttpGet<int>("status/reportcount");

            return remoteCount + localCount;
        }

        public async Task<EventDetails> GetIncidentDetails(IncidentReport report)
        {
            // Null or empty Incident text yields a blank EventDetails rather than null.
            if (string.IsNullOrEmpty(report.Incident))
            {
                return new EventDetails();
            }

            return JsonConvert.DeserializeObject<EventDetails>(report.Incident);
        }

        public async Task<IEnumerable<EventDetails>> GetLeadUpDetails(IncidentReport report)
        {
            if (string.IsNullOrEmpty(report.LeadUpJson))
            {
                // Missing lead-up text gives an empty sequence, so callers can enumerate the
                // result without a null check.
                return new EventDetails[0];
            }

            return JsonConvert.DeserializeObject<IEnumerable<EventDetails>>(report.LeadUpJson);
        }

        public async Task<string> GetTeacherNameAsync(Guid teacherId)
        {
            using (var userRepo = _userRepositoryFactory.GetRepository())
            {
                return await userRepo.GetTeacherNameAsync();
            }
        }

        public string SerialiseComments(IncidentReportComments comments)
        {
            return JsonConvert.SerializeObject(comments);
        }

        /// <summary>
        /// Any exception while parsing, such as from malformed text, is caught and replaced by a
        /// new empty comments object.
        /// </summary>
        public IncidentReportComments DeserialiseComments(string comments)
        {
            IncidentReportComments deserialised = null;
            try
            {
                deserialised = JsonConvert.DeserializeObject<IncidentReportComments>(comments);
            }
            catch
            {
                deserialised = new IncidentReportComments();
            }

            return deserialised;
        }
    }
}
