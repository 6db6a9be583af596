/*
 * The sending side: a message goes to the subscriber registered under its To type.
 */
using System.Threading.Tasks;

namespace NorleLor.MessageCentre.Interfaces
{
    public interface ISend
    {
        void Send<T>(IMessage<T> message);

        Task SendAsync<T>(IMessage<T> message);
    }
}
