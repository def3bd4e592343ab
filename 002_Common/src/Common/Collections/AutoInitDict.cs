using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// A dictionary that creates the value of a missing key, with the given
    /// initializer, the first time the key is read.
    /// </summary>
    public class AutoInitDict<K, V> : Dictionary<K, V>
    {
        private readonly Func<V> m_init;

        public AutoInitDict(Func<V> init)
        {
            m_init = init;
        }

        public new V this[K key]
        {
            get
            {
                V v;
                if (!TryGetValue(key, out v))
                {
                    v = m_init();
                    base[key] = v;
                }
                return v;
            }
            set { base[key] = value; }
        }
    }
}
