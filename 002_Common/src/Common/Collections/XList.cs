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
    }
}
