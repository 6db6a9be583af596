/*
 * Carries a typed value; its To type picks which subscriber receives it.
 */
using System;

namespace NorleLor.MessageCentre.Interfaces
{
    public interface IMessage<T>
    {
        Type To { get; set; }

        T Value { get; set; }

        Type From { get; set; }
    }
}
