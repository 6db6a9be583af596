/*
 * Hands out one lazily created message centre held in a static field, exposed only as ISend.
 * Disposing any factory instance disposes and clears it, so the next GetMessageCentre call builds
 * a fresh, empty one.
 */
using System;
using NorleLor.MessageCentre.Interfaces;

namespace NorleLor.MessageCentre
{
    public class MessageCentreFactory : IDisposable
    {
        private static IMessageCentre _messageCentre;

        public static ISend GetMessageCentre()
        {
            if (_messageCentre == null)
            {
                _messageCentre = new MessageCentreCore();
            }

            return _messageCentre;
        }

        public void Dispose()
        {
            if (_messageCentre != null){ _messageCentre.Dispose(); _messageCentre = null; }
        }
    }
}
