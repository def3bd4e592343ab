/*
 * Stores a growable sequence in a list of fixed-size arrays: item i lives in chunk i / chunkSize
 * at offset i % chunkSize, and the long count says how many slots of those arrays hold items. Add
 * opens a new chunk only once every existing one is full, so items never move after they are
 * added. SortChunks sorts each chunk on its own and returns one enumerator per chunk, leaving the
 * merge of those sorted runs to the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// A growable array stored in fixed-size chunks, so that very large arrays
    /// never need one contiguous block nor a copy when they grow.
    /// </summary>
    public class ChunkedArray<T> : IEnumerable<T>
    {
        private readonly int m_iChunkSize;
        private readonly List<T[]> m_rgChunks = new List<T[]>();
        /// <summary>
        /// Kept as a long so the count can pass int.MaxValue; Count casts it down, LongCount does
        /// not.
        /// </summary>
        private long m_lCount;

        public ChunkedArray(int iChunkSize)
        {
            if (iChunkSize <= 0)
                throw new ArgumentOutOfRangeException("iChunkSize");
            m_iChunkSize = iChunkSize;
        }

        public int Count
        {
            get { return (int)m_lCount; }
        }

        public long LongCount
        {
            get { return m_lCount; }
        }

        public int NumChunks
        {
            get { return m_rgChunks.Count; }
        }

        public T this[int i]
        {
            get { return this[(long)i]; }
            set { this[(long)i] = value; }
        }

        public T this[long i]
        {
            get
            {
                if (i < 0 || i >= m_lCount)
                    throw new IndexOutOfRangeException();
                // Example with chunk size 4: index 9 reads chunk 2, offset 1.
                return m_rgChunks[(int)(i / m_iChunkSize)][i % m_iChunkSize];
            }
            set
            {
                if (i < 0 || i >= m_lCount)
                    throw new IndexOutOfRangeException();
                m_rgChunks[(int)(i / m_iChunkSize)][i % m_iChunkSize] = value;
            }
        }

        public void Add(T t)
        {
            // The count equals the total capacity only when every chunk is full, e.g. count 8 with
            // two chunks of 4, so the ninth item opens a third chunk.
            if (m_lCount == (long)m_rgChunks.Count * m_iChunkSize)
                m_rgChunks.Add(new T[m_iChunkSize]);
            m_rgChunks[(int)(m_lCount / m_iChunkSize)][m_lCount % m_iChunkSize] = t;
            m_lCount++;
        }

        public void Clear()
        {
            // Drops the chunk arrays themselves, so a later Add starts a fresh first chunk.
            m_rgChunks.Clear();
            m_lCount = 0;
        }

        /// <summary>
        /// Sorts each chunk in place and returns an enumerator over each, for a merge.
        /// </summary>
        public IEnumerator<T>[] SortChunks()
        {
            IEnumerator<T>[] rge = new IEnumerator<T>[m_rgChunks.Count];
            for (int c = 0; c < m_rgChunks.Count; c++)
            {
                // Only the last chunk can be partly filled: with chunk size 4 and 10 items, chunk
                // 2 sorts just its first 2 slots, leaving the default-valued tail out of the sort.
                int iLen = (int)Math.Min(m_iChunkSize, m_lCount - (long)c * m_iChunkSize);
                Array.Sort(m_rgChunks[c], 0, iLen);
                // The enumerator reads the chunk array lazily, so changes made to the array before
                // it is consumed show in the merge.
                rge[c] = ChunkItems(m_rgChunks[c], iLen).GetEnumerator();
            }
            return rge;
        }

        private static IEnumerable<T> ChunkItems(T[] chunk, int iLen)
        {
            for (int i = 0; i < iLen; i++)
                yield return chunk[i];
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (long i = 0; i < m_lCount; i++)
                yield return m_rgChunks[(int)(i / m_iChunkSize)][i % m_iChunkSize];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The name under which some callers use a chunked array of more items than an int counts.
    /// </summary>
    public class ChunkedList<T> : ChunkedArray<T>
    {
        /// <summary>
        /// Adds nothing to ChunkedArray but the name.
        /// </summary>
        public ChunkedList(int iChunkSize)
            : base(iChunkSize)
        {
        }
    }
}
