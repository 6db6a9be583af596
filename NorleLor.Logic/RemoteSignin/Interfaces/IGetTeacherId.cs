/*
 * Declares asynchronously fetching a teacher id as a string.
 */
using System.Threading.Tasks;

namespace NorleLor.Logic.RemoteSignin.Interfaces
{
    public interface IGetTeacherId
    {
        Task<string> GetTeacherIdAsync();
    }
}
