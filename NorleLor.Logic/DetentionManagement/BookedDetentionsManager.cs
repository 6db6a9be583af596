/*
 * Answers questions about detentions already booked for pupils, either by asking the remote
 * service through the injected HTTP helper or by querying the local AppliedDetention store. Both
 * date lookups take the same inputs, pupil ids and one detention group id, and return the booked
 * dates, so a caller can use either source with the same handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorleLor.Logic.DetentionManagement.Interfaces;
using NorleLor.Logic.RemoteSignin.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using NorleLor.Repository.Interfaces;

namespace NorleLor.Logic.DetentionManagement
{
    public class BookedDetentionsManager : IGetPupilBookedDetentions
    {
        private readonly IHttpVerbs _verbs;

        public BookedDetentionsManager(IHttpVerbs verbs)
        {
            _verbs = verbs;
        }

        public async Task<bool> GetIsSchoolAllowedMultipleDetentionsAsync()
        {
            return await _verbs.HttpGet<bool>("/settings/isschoolallowedmultipledetetion");
        }

        public async Task<IEnumerable<DateTime>> GetPupilsBookedDetentionDatesAsync(IEnumerable<Guid> pupilIds, Guid detentionGroupId)
        {
            //this will look at the central database
            return await _verbs.HttpPost<IEnumerable<DateTime>>(pupilIds, $"/settings/existingpupildetentions/{detentionGroupId}");
        }

        public async Task<IEnumerable<DateTime>> GetPupilsBookedDetentionDatesFromLocalDataAsync(IEnumerable<Guid> pupilIds, Guid detentionGroupId)
        {
            // A new repository is created on every call and disposed when the using block ends.
            using (IRepository<AppliedDetention> repo = new RepositoryFactory<AppliedDetention>().GetRepository())
            {
                // Matches rows in the given detention group whose student id is in pupilIds; an
                // empty pupilIds sequence matches nothing.
                var detentions = await repo.FindAllAsync(d =>
                 d.DetentionGroupId == detentionGroupId && pupilIds.Contains(d.StudentId));

                if (!detentions.Any())
                {
                    return new DateTime[0];
                }

                return detentions.Select(d => d.SelectedDate);
            }
        }

    }
}
