/*
 * Declares the booked-detention queries: whether the school allows several detentions, and the
 * booked dates for a set of pupils in one detention group, from the remote service or from local
 * data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorleLor.Logic.DetentionManagement.Interfaces
{
    public interface IGetPupilBookedDetentions
    {
        Task<bool> GetIsSchoolAllowedMultipleDetentionsAsync();

        Task<IEnumerable<DateTime>> GetPupilsBookedDetentionDatesAsync(IEnumerable<Guid> pupilIds,
            Guid detentionGroupId);

        Task<IEnumerable<DateTime>> GetPupilsBookedDetentionDatesFromLocalDataAsync(IEnumerable<Guid> pupilIds,
            Guid detentionGroupId);
    }
}
