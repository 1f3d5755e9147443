/*
 * Empties a concurrent queue by dequeuing until it reports empty, so items other threads add
 * meanwhile are discarded too.
 */
using System.Collections.Concurrent;

namespace LannoDor.Core.Extensions
{
    public static class ConcurrentQueueExtensions
    {
        public static void Clear<T>(this ConcurrentQueue<T> queue)
        {
            while (!queue.IsEmpty)
            {
                queue.TryDequeue(out var item);
            }
        }
    }
}
