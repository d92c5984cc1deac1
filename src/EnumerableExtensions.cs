/*
 * Adds a lazy extension that splits a sequence into runs of neighbouring items that a predicate
 * says belong together.
 */
using System;
using System.Collections.Generic;

namespace CyreTo
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Chunks a sequence while the given predicate is true.
        /// </summary>
        public static IEnumerable<List<T>> ChunkWhile<T>(this IEnumerable<T> source, Func<T, T, bool> predicate)
        {
            // This is an iterator, so the argument checks run on the first MoveNext of the result,
            // not when ChunkWhile is called.
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (predicate == null)
                throw new ArgumentNullException(nameof(predicate));

            using var enumerator = source.GetEnumerator();
            // An empty source yields no chunks at all, not one empty list.
            if (!enumerator.MoveNext())
                yield break;

            List<T> current = new List<T> { enumerator.Current };

            while (enumerator.MoveNext())
            {
                T next = enumerator.Current;
                // Each item is compared with the last item added, not the chunk's first. With (a,
                // b) => b == a + 1, the input 1,2,3,7,8 gives [1,2,3] and [7,8].
                if (predicate(current[current.Count - 1], next))
                {
                    current.Add(next);
                }
                else
                {
                    yield return current;
                    current = new List<T> { next };
                }
            }

            yield return current;
        }
    }
}
