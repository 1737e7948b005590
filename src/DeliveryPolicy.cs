/*
 * Delivery helpers: a trimmed, case-insensitive Teleporter name check and an in-order queue drain.
 */
using System;
using System.Collections.Generic;

namespace TheFinalQuota
{
    public static class DeliveryPolicy
    {
        public static bool BlocksTeleporter(string name)
        { return name != null && name.Trim().Equals("Teleporter", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Removes items from the front while deliver returns true and returns how many went. A
        /// false result stops the drain, leaving that item first; an empty queue returns 0.
        /// </summary>
        public static int Drain<T>(IList<T> queue, Func<T, bool> deliver)
        {
            int delivered = 0;
            while (queue.Count > 0)
            {
                if (!deliver(queue[0])) break;
                queue.RemoveAt(0);
                delivered++;
            }
            return delivered;
        }
    }
}
