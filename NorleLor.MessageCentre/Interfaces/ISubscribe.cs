/*
 * Registers a subscriber under a type that messages later name in To.
 */
using System;

namespace NorleLor.MessageCentre.Interfaces
{
    public interface ISubscribe
    {
        void Subscribe<T>(T subscriber, Type implements) where T : IMessageSubscriber;
    }
}
