/*
 * Collapses each run of consecutive equal elements into one, holding back an element until a
 * different one appears. Duplicates that are not adjacent remain.
 */
using System;
using System.Collections.Generic;

namespace Common.Utils
{
    public class UniqEnum<T>
    {
        public static IEnumerable<T> E (IEnumerable<T> e)
        {
            T tHold = default(T);
            bool first = true;
            foreach (T curr in e)
            {
                if (first)
                {
                    tHold = curr;
                    first = false;
                    continue;
                }

                if (curr.Equals(tHold))
                {
                    continue;
                }

                // Emits the held element only when a different one arrives. For example, [1,1,2,1]
                // yields 1, 2, 1.
                yield return tHold;
                tHold = curr;
            }
            // Flushes the last held element. An empty input yields nothing.
            if (!first)
            {
                yield return tHold;
            }
        }
    }
}
