using System;

namespace Dalrotia.SavapiNET
{
    internal static class EventHandlerExtensions
    {
        /// <summary>
        /// Invokes the handler when anybody subscribed to it.
        /// </summary>
        public static void SafeInvoke<T>(this EventHandler<T> handler, object sender, T e)
        {
            if (handler != null)
                handler(sender, e);
        }
    }
}
