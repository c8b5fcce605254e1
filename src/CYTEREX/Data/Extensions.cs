/*
 * Returns the zero-based position of the first element the predicate accepts, or -1 when none
 * does. For example, [5, 8, 9] with x > 6 gives 1.
 */
using System.Collections.Generic;

namespace CYTEREX.Data
{
    public static class Extensions
    {
        public static int IndexFitting<V>(this IEnumerable<V> values, System.Func<V, bool> predicate)
        {
            int step = 0;
            foreach (var v in values)
            {
                if (predicate(v))
                {
                    return step;
                }

                step++;
            }

            return -1;
        }
    }
}
