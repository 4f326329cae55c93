using System;

namespace Brimerel.MIP.Platform.Common
{
    /// <summary>
    /// Helpers for raising events.
    /// </summary>
    public static class EventHelper
    {
        /// <summary>
        /// Raises the event when it has at least one subscriber.
        /// </summary>
        /// <param name="handler">The event's handler list, which may be null.</param>
        /// <param name="sender">The object that raises the event.</param>
        /// <param name="args">The event data.</param>
        public static void RaiseEvent<T>(EventHandler<T> handler, object sender, T args)
        {
            handler?.Invoke(sender, args);
        }
    }
}
