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
        private int m_iCount;

        public ChunkedArray(int iChunkSize)
        {
            if (iChunkSize <= 0)
                throw new ArgumentOutOfRangeException("iChunkSize");
            m_iChunkSize = iChunkSize;
        }

        public int Count
        {
            get { return m_iCount; }
        }

        public T this[int i]
        {
            get
            {
                if (i < 0 || i >= m_iCount)
                    throw new IndexOutOfRangeException();
                return m_rgChunks[i / m_iChunkSize][i % m_iChunkSize];
            }
            set
            {
                if (i < 0 || i >= m_iCount)
                    throw new IndexOutOfRangeException();
                m_rgChunks[i / m_iChunkSize][i % m_iChunkSize] = value;
            }
        }

        public void Add(T t)
        {
            if (m_iCount == m_rgChunks.Count * m_iChunkSize)
                m_rgChunks.Add(new T[m_iChunkSize]);
            m_rgChunks[m_iCount / m_iChunkSize][m_iCount % m_iChunkSize] = t;
            m_iCount++;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < m_iCount; i++)
                yield return m_rgChunks[i / m_iChunkSize][i % m_iChunkSize];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
