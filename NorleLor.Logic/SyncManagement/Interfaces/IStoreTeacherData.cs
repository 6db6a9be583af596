using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.SyncManagement.Interfaces
{
    /// <summary>
    /// Local store for the teacher's data. A Store method replaces the whole table, so rows missing
    /// from the download are lost. A StoreAndCheck method adds, updates and removes by id. In
    /// TeacherDataManager, applied behaviours and detentions are kept only when their event is
    /// already stored, so StoreEventsAsync must run before them.
    /// </summary>
    public interface IStoreTeacherData
    {
        /// <summary>
        /// Stores classes in the database
        /// </summary>
        /// <param name="classes">The classes to push</param>
        /// <returns></returns>
        Task StoreClassesAsync(IEnumerable<NorleLor.Models.StandardModels.Class> classes);

        /// <summary>
        /// Stores and checks classes in the database
        /// </summary>
        /// <param name="classes">The classes to push</param>
        /// <returns></returns>
        Task StoreAndCheckClassesAsync(IEnumerable<NorleLor.Models.StandardModels.Class> classes);

        /// <summary>
        /// Stores pupils in the database
        /// </summary>
        /// <param name="pupils">The pupils to store</param>
        /// <returns></returns>
        Task StorePupilsAsync(IEnumerable<Student> pupils);

        /// <summary>
        /// Stores and checks pupils in the database
        /// </summary>
        /// <param name="pupils">The pupils to store</param>
        /// <returns></returns>
        Task StoreAndCheckPupilsAsync(IEnumerable<Student> pupils);

        /// <summary>
        /// Stores the class/pupil associations in the database
        /// </summary>
        /// <param name="associations">The class/pupil associations to store</param>
        /// <returns></returns>
        Task StoreClassPupilAssociationsAsync(IEnumerable<ClassStudent> associations);

        /// <summary>
        /// Stores and checks the class/pupil associations in the database
        /// </summary>
        /// <param name="associations">The class/pupil associations to store</param>
        /// <returns></returns>
        Task StoreAndCheckPupilAssociationAsync(IEnumerable<ClassStudent> associations);

        /// <summary>
        /// Store events to database
        /// </summary>
        /// <param name="events">Events</param>
        /// <param name="removeEvents">Whether events of same dates should be removed prior to storage</param>
        /// <returns></returns>
        Task StoreEventsAsync(IEnumerable<Event> events, bool removeEvents = false);

        /// <summary>
        /// Stores behaviours in database
        /// </summary>
        /// <param name="appliedBehaviours">Applied behaviours</param>
        /// <param name="removeAppliedBehaviours">Whether applied behaviours of same dates should be removed prior to storage</param>
        /// <returns></returns>
        Task StoreAppliedBehavioursAsync(IEnumerable<AppliedBehaviour> appliedBehaviours, bool removeAppliedBehaviours = false);
        /// <summary>
        /// In TeacherDataManager only detentions not yet stored are added. Unlike applied
        /// behaviours, nothing of the same date is removed first, so a detention changed on the
        /// server keeps its local copy.
        /// </summary>
        Task StoreAppliedDetentionsAsync(IEnumerable<AppliedDetention> appliedDetentions);

        /// <summary>
        /// Store incident reporting data to database (tables should be freshly recreated prior to call)
        /// </summary>
        /// <returns></returns>
        Task StoreIncidentReportingData();
    }
}
