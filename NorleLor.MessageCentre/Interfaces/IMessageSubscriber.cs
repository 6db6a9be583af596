/*
 * The receiving side: the centre's Send and SendAsync call these with routed messages.
 */
using System.Threading.Tasks;

namespace NorleLor.MessageCentre.Interfaces
{
    public interface IMessageSubscriber
    {
        void Receive<T>(IMessage<T> message);

        Task ReceiveAsync<T>(IMessage<T> message);
    }
}
