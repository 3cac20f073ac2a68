/*
 * Invokes an event handler only when it has subscribers, so callers can raise events without their
 * own null check.
 */
using System;

namespace KeyStroke.Core.Linq
{
    public static class EventHandlerExtensionMethod
    {
        public static void Raise(this EventHandler handler, object sender)
        {
            // The non-generic overload always passes null as the event arguments.
            if (handler != null)
                handler(sender, null);
        }
        public static void Raise<T>(this EventHandler<T> handler, object sender, T args) where T : EventArgs
        {
            if (handler != null)
                handler(sender, args);
        }
    }
}
