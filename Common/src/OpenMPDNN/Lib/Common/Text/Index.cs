/*
 * Assigns dense integer ids to keys in first-seen order and maps ids back to keys. Lookups scan
 * the list linearly while the index is small. A dictionary mirrors the list once it reaches ten
 * keys, or from the start when the capacity is over ten or the index is built from a collection.
 * The key indexer adds unknown keys unless the index is frozen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

namespace Common.Text
{
    [Serializable]
    public class Index<K> : IEnumerable<K>, IEnumerable
    {
        const int _minKeysForDictionary = 10;
        /// <summary>
        /// Null while the index is small; once created it holds every key of _index2key with its
        /// position.
        /// </summary>
        private Dictionary<K, int> _key2index;
        private readonly List<K> _index2key;
        private bool _frozen;

        public Index() 
        {
            _index2key = new List<K>();
        }

        /// <summary>
        /// A capacity of ten or less leaves the dictionary null until _Add reaches ten keys.
        /// </summary>
        public Index(int capacity)
        {
            if (capacity > _minKeysForDictionary)
            {
                _key2index = new Dictionary<K, int>(capacity);
            }
            _index2key = new List<K>(capacity);
        }

        /// <summary>
        /// The copy starts unfrozen whatever the state of other.
        /// </summary>
        public Index(Index<K> other)
        {
            if (other._key2index != null)
            {
                _key2index = new Dictionary<K, int>(other._key2index);
            }
            _index2key = new List<K>(other._index2key);
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated key, which skips it, so the first occurrence keeps
        /// its id: {a, b, a} gives a=0, b=1.
        /// </summary>
        public Index(ICollection<K> keys)
        {
            _key2index = new Dictionary<K, int>(keys.Count);
            _index2key = new List<K>(keys.Count);
            foreach (K k in keys)
            {
                try
                {
                    _key2index.Add(k, _index2key.Count);
                }
                catch (ArgumentException)
                {
                    continue;
                }
                _index2key.Add(k);
            }
        }

        public bool Frozen
        {
            get { return _frozen; }
            set
            {
                _frozen = value;
                if (value)
                {
                    // Freezing also trims the list's spare capacity; setting false allows
                    // additions again.
                    _index2key.TrimExcess();
                }
            }
        }

        public int this[K key]
        {
            get
            {
                int index = GetIndex(key);
                // On a frozen index an unknown key yields -1 instead of a new id.
                return (index < 0 && !_frozen) ? _Add(key) : index;
            }
        }

        /// <summary>
        /// Callers must check that the key is absent. When the tenth key is added, the dictionary
        /// is built from all ten positions with room for twenty; later keys go straight into it.
        /// </summary>
        private int _Add(K key)
        {
            int index = _index2key.Count;
            _index2key.Add(key);
            if (_key2index != null)
                _key2index[key] = index;
            else if (_index2key.Count == _minKeysForDictionary)
            {
                _key2index = new Dictionary<K, int>(_minKeysForDictionary * 2);
                for (int i = 0; i < _index2key.Count; ++i)
                {
                    _key2index[_index2key[i]] = i;
                }
            }
            return index;
        }
        public void Add(K key)
        {
            // The frozen check comes first, so this throws even for a key that is already present.
            if (_frozen)
                throw new InvalidOperationException("Cannot add key to frozen index.");
            if (GetIndex(key) >= 0)
                return;
            _Add(key);
        }

        public int GetIndex(K key)
        {
            if (_key2index == null)
                return _index2key.IndexOf(key);
            int index;
            if (!_key2index.TryGetValue(key, out index))
                index = -1;
            return index;
        }

        public K this[int index]
        {
            get { return _index2key[index]; }
        }

        public int Count
        {
            get { return _index2key.Count; }
        }

        /// <summary>
        /// A read-only wrapper over the live list, so keys added later show through it.
        /// </summary>
        public IList<K> Keys
        {
            get { return _index2key.AsReadOnly(); }
        }

        public IEnumerator<K> GetEnumerator()
        {
            return _index2key.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _index2key.GetEnumerator();
        }
    }
}
