/*
 * Declares recording behaviour outcomes for students in a class: undoing an event by id, clearing
 * colour or whole behaviour state, applying a behaviour within a category, and booking standard or
 * group detentions. Every method except the undo returns an Event, and wherever a teacher id is
 * taken it defaults to an empty string.
 */
using System;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface ISetStudentBehaviour
    {
        Task UndoLastEventAsync(Guid eventId);

        Task<Event> ClearStudentColourBehaviourAsync(Guid studentId, Guid classId);

        Task<Event> ClearStudentColourBehaviourAsync(Guid[] studentIds, Guid classId);

        Task<Event> ClearStudentBehaviourAsync(Guid[] studentIds, Guid classId);

        Task<Event> SetStudentBehaviourAsync(Guid[] studentIds, Behaviour behaviour, Guid classId, BehaviourCategory category, string teacherId = "");

        Task<Event> SetStudentDetentionAsync(Guid[] studentIds, BehaviourDetentionGroup detentionGroup,
            Behaviour behaviour, Guid classId, string teacherId = "",
            DateTime selectedDay = new DateTime(),
            bool isLunchOrAfternoon = false);

        Task<Event> SetStudentStandardDetentionAsync(Guid[] studentIds,
            Behaviour behaviour, Guid classId, string teacherId = "");
    }
}
