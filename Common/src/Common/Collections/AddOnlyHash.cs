using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// A hash table whose keys are never removed (only Clear empties it), so values may be set
    /// while its keys are enumerated.
    /// </summary>
    public class AddOnlyHash<K, V>
    {
        /// <summary>
        /// Maps each key to its position in the parallel lists m_lKeys and m_lValues. Positions
        /// never change until Clear.
        /// </summary>
        private readonly Dictionary<K, int> m_dictIndex;
        private readonly List<K> m_lKeys = new List<K>();
        private readonly List<V> m_lValues = new List<V>();

        /// <param name="iCapacity">the number of keys expected: room is made for up to 65536 of them, the table grows past that</param>
        public AddOnlyHash(int iCapacity)
        {
            // Example: iCapacity 100000 gives initial room for 65536. A negative iCapacity makes
            // the Dictionary constructor throw ArgumentOutOfRangeException.
            m_dictIndex = new Dictionary<K, int>(Math.Min(iCapacity, 1 << 16));
        }

        /// <summary>The keys, in the order they were added.</summary>
        public IEnumerable<K> Keys
        {
            get { return m_lKeys; }
        }

        public int Count
        {
            get { return m_lKeys.Count; }
        }

        public bool TryGetValue(K k, out V v)
        {
            int i;
            bool fFound = m_dictIndex.TryGetValue(k, out i);
            v = fFound ? m_lValues[i] : default(V);
            return fFound;
        }

        /// <summary>The value of k (KeyNotFoundException when there is none); setting adds k when it is new.</summary>
        public V this[K k]
        {
            get { return m_lValues[m_dictIndex[k]]; }
            set
            {
                int i;
                // An existing key only rewrites m_lValues, so an enumeration of Keys stays valid.
                if (m_dictIndex.TryGetValue(k, out i))
                {
                    m_lValues[i] = value;
                    return;
                }
                // A new key gets the next position; the third key added gets 2. Adding a new key
                // while Keys is being enumerated makes that enumeration throw
                // InvalidOperationException.
                m_dictIndex[k] = m_lKeys.Count;
                m_lKeys.Add(k);
                m_lValues.Add(value);
            }
        }

        public void Clear()
        {
            m_dictIndex.Clear();
            m_lKeys.Clear();
            m_lValues.Clear();
        }
    }
}
