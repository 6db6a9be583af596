/*
 * Carries events and their applied behaviours and detentions, the same event types that
 * DownloadModel holds, but without any lookup lists.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using NorleLor.Models.StandardModels;

namespace NorleLor.Models.WebModels
{
    public class UploadModel
    {
        public IEnumerable<Event> AppEvents { get; set; }

        public IEnumerable<AppliedBehaviour> AppAppliedBehaviours { get; set; }
        public IEnumerable<AppliedDetention> AppAppliedDetentions { get; set; }
    }
}
