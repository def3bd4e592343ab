using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// A list that can be refilled in place, so that a reader reuses one list for every line.
    /// </summary>
    public class XList<T> : List<T>
    {
        /// <summary>Replaces the items with those of e.</summary>
        public void Set(IEnumerable<T> e)
        {
            Clear();
            AddRange(e);
        }

        /// <summary>The items, in order.</summary>
        public IEnumerable<T> Items()
        {
            return this;
        }

        /// <summary>Cuts the list to n items, or pads it with default items up to n.</summary>
        public void Resize(int n)
        {
            // An n at or above Count removes nothing. For example, Count 5 and n 3 keeps the first
            // three items.
            if (n < Count)
                RemoveRange(n, Count - n);
            // Padding uses default(T), which is null for reference types and zero for numbers.
            while (Count < n)
                Add(default(T));
        }
    }
}
