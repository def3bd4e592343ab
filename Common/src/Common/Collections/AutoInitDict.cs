using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// A dictionary that creates the value of a missing key, with the given
    /// initializer (of no arguments, or of the key), the first time the key is read.
    /// </summary>
    public class AutoInitDict<K, V> : Dictionary<K, V>
    {
        private readonly Func<K, V> m_init;

        public AutoInitDict(Func<V> init)
            : this(key => init())
        {
        }

        /// <summary>
        /// Initializer of the key; the optional comparer also keeps an argument-less
        /// anonymous method (delegate { ... }) bound to the constructor above.
        /// </summary>
        public AutoInitDict(Func<K, V> init, IEqualityComparer<K> comparer = null)
            : base(comparer)
        {
            m_init = init;
        }

        /// <summary>
        /// This hides the base indexer, so only reads through an AutoInitDict reference create
        /// values. TryGetValue, ContainsKey and reads through a Dictionary or IDictionary reference
        /// do not.
        /// </summary>
        public new V this[K key]
        {
            get
            {
                V v;
                if (!TryGetValue(key, out v))
                {
                    // If the initializer throws, the key is not added.
                    v = m_init(key);
                    base[key] = v;
                }
                return v;
            }
            set { base[key] = value; }
        }
    }
}
