using System;
using NorleLor.MessageCentre.Interfaces;

namespace NorleLor.ViewModels.VMMessage
{
    /// <summary>
    /// A message between view models, sent through the message centre to the view model subscribed under <see cref="To"/>.
    /// </summary>
    public class ViewModelMessage<T> : IMessage<T>
    {
        public Type To { get; set; }

        public T Value { get; set; }

        /// <summary>
        /// Receivers branch on this type, so it must match what they check.
        /// </summary>
        public Type From { get; set; }
    }
}
