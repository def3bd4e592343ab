using System;
using System.Collections.Generic;

namespace Common.Utils
{
    /// <summary>
    /// Each run of equal items of a sequence (sorted, so that equal items are together) once, with its length.
    /// </summary>
    public class CountEnum<T>
    {
        /// <summary>
        /// Unsorted input gives one pair per run, e.g. a,a,b,a gives (a,2),(b,1),(a,1). Empty input
        /// gives nothing.
        /// </summary>
        public static IEnumerable<Collections.Pair<T, int>> E(IEnumerable<T> e)
        {
            T tHold = default(T);
            int c = 0;
            foreach (T curr in e)
            {
                // The c > 0 test stops the first item from matching the unset tHold, e.g. an int 0
                // against default(T).
                if (c > 0 && EqualityComparer<T>.Default.Equals(curr, tHold))
                {
                    c++;
                    continue;
                }
                if (c > 0)
                    yield return new Collections.Pair<T, int>(tHold, c);
                tHold = curr;
                c = 1;
            }
            if (c > 0)
                yield return new Collections.Pair<T, int>(tHold, c);
        }
    }
}
