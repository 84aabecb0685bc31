/*
 * Removes and returns the front item when the queue holds any. Otherwise it returns false with a
 * default item and leaves the queue unchanged.
 */
using System.Collections.Generic;

namespace OBLAVAN.Tempus
{
    public static class NetStandardExtensions
    {
        public static bool TryDequeue<T>(this Queue<T> q, out T item)
        {
            if (q.Count > 0)
            {
                item = q.Dequeue();
                return true;
            }

            item = default;
            return false;
        }
    }
}
