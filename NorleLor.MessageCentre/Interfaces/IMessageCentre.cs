/*
 * Joins sending and subscribing in one disposable message centre.
 */
using System;

namespace NorleLor.MessageCentre.Interfaces
{
    public interface IMessageCentre : ISend, ISubscribe, IDisposable
    {
    }
}
