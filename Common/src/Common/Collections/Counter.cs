using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// Counts of items; an item never counted has count 0.
    /// </summary>
    public class Counter<T> : Dictionary<T, int>
    {
        public new int this[T item]
        {
            get
            {
                int i;
                // Reading a missing item returns 0 without adding it, so enumeration shows only
                // items that were set.
                return TryGetValue(item, out i) ? i : 0;
            }
            set { base[item] = value; }
        }

        public int GetCount(T item)
        {
            return this[item];
        }

        public int Increment(T item)
        {
            return Increment(item, 1);
        }

        public int Increment(T item, int i)
        {
            return this[item] = this[item] + i;
        }

        /// <summary>Raises each count to the count of the same item in c, where that is larger.</summary>
        public void CombineMax(Counter<T> c)
        {
            // An item missing here is added only when its count in c is above 0.
            foreach (KeyValuePair<T, int> kvp in c)
                if (kvp.Value > this[kvp.Key])
                    this[kvp.Key] = kvp.Value;
        }
    }
}
