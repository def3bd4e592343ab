using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// Counts of items; an item never counted has count 0.
    /// </summary>
    public class Counter<T> : Dictionary<T, double>
    {
        public new double this[T item]
        {
            get
            {
                double d;
                return TryGetValue(item, out d) ? d : 0.0;
            }
            set { base[item] = value; }
        }

        public void Increment(T item)
        {
            Increment(item, 1.0);
        }

        public void Increment(T item, double d)
        {
            this[item] = this[item] + d;
        }
    }
}
