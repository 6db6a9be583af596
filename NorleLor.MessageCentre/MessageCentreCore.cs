/*
 * Routes each message to the single subscriber stored under its To type, using one dictionary that
 * Subscribe fills and Send and SendAsync read. A message whose To has no entry is dropped without
 * error. Dispose nulls the dictionary, so it must be the last call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.MessageCentre.Interfaces;

namespace NorleLor.MessageCentre
{
    internal class MessageCentreCore : ISend, ISubscribe, IMessageCentre
    {
        private Dictionary<Type, IMessageSubscriber> _subscribers;

        public MessageCentreCore()
        {
            _subscribers = new Dictionary<Type, IMessageSubscriber>();
        }

        public void Send<T>(IMessage<T> message)
        {
            IMessageSubscriber subscriber;
            if (!_subscribers.TryGetValue(message.To, out subscriber))
                return;

            subscriber.Receive(message);
        }

        public async Task SendAsync<T>(IMessage<T> message)
        {
            IMessageSubscriber subscriber;
            if (!_subscribers.TryGetValue(message.To, out subscriber))
                return;

            await subscriber.ReceiveAsync(message);
        }

        public void Subscribe<T>(T subscriber, Type implements) where T : IMessageSubscriber
        {
            // Dictionary.Add throws if the type already has a subscriber, so each type has exactly
            // one recipient.
            _subscribers.Add(implements, subscriber);
        }

        public void Dispose()
        {
            if (_subscribers == null) return;

            _subscribers.Clear();
            _subscribers = null;
        }
    }
}
