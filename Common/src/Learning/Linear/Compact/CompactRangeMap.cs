/*
 * Assigns dense, consecutive indices to a sparse set of int ids by splitting each id into a high
 * 16-bit bucket number and a low 16-bit tail. Ids are first added with AddElement; Complete then
 * closes the structure and fixes each bucket's starting index, after which Lookup and enumeration
 * work and further adds throw.
 */
namespace Common.DependencyParsing
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Common.Collections;
    using Common.Numeric;

    public class CompactRangeMap : IEnumerable<KeyValuePair<int, int>> 
    {
        internal const int BottomBucketCount = 65536;
        /// <summary>
        /// Size of the quantization codebook that CompactParamVector builds, one entry per possible
        /// byte value.
        /// </summary>
        internal const int SupportCount = 256;

        /// <summary>
        /// Per bucket, the sorted distinct tail values added so far; null until a bucket's first
        /// add, and never null after Complete.
        /// </summary>
        internal List<ushort>[] m_elements;
        /// <summary>
        /// Starting dense index of each bucket: the running sum of the lengths of all earlier
        /// buckets.
        /// </summary>
        private int[] m_counts;
        private State m_state;
        private int m_count = -1;

        public CompactRangeMap(int maxCountToTrack)
        {
            m_elements = new List<ushort>[BottomBucketCount];
            m_state = State.AddingElements;
        }

        public void Complete()
        {
            Complete(1);
        }

        public void Complete(int minimumCount)
        {
            if (minimumCount > 1)
                throw new NotImplementedException("haven't finished count cutoffs yet...");

            m_state = State.Closed;
            int offset = 0;
            m_counts = new int[BottomBucketCount];
            var blengths = new OneVarStats();

            for (int i = 0; i < BottomBucketCount; i++) {
                m_counts[i] = offset;
                if (m_elements[i] == null)
                    m_elements[i] = new List<ushort>();

                int length = m_elements[i].Count;
                offset += length;
                blengths.AddItem(length);
            }

            Console.WriteLine("Bucket length statistics:");
            Console.WriteLine(blengths.ToString());

            m_count = offset;
        }

        public int Count { get { return m_count; } }

        public void AddElement(int i)
        {
            if (m_state != State.AddingElements)
                throw new InvalidOperationException("cannot add elements -- structure is closed!");
            Pair<ushort, ushort> split = Split(i);
            var bucket = m_elements[split.First];
            if (bucket == null)
                bucket = m_elements[split.First] = new List<ushort>();

            // Inserting at the complement of a negative BinarySearch result keeps the list
            // ascending; an id already present is ignored.
            int j = bucket.BinarySearch(split.Second);
            if (j < 0)
                bucket.Insert(~j, split.Second);
        }

        /// <summary>
        /// The dense index is the bucket's start plus the tail's position; with bucket 0 holding
        /// tails 3 and 7 and bucket 1 holding 2, id 65538 (bucket 1, tail 2) maps to 2 + 0 = 2.
        /// Unknown ids give -1.
        /// </summary>
        public int Lookup(int i)
        {
            if (m_state != State.Closed)
                throw new InvalidOperationException("cannot lookup mapping -- structure has not been closed!");

            Pair<ushort, ushort> split = Split(i);
            var bucket = m_elements[split.First];
            int subOffset = bucket.BinarySearch(split.Second);
            if(subOffset < 0)
                return -1;
            return m_counts[split.First] + subOffset;
        }

        /// <summary>
        /// Casting through uint keeps negative ids usable: -1 splits into bucket 65535 and tail
        /// 65535, and Unsplit reassembles the same bits.
        /// </summary>
        internal static Pair<ushort, ushort> Split(int i)
        {
            var u = (uint) i;
            return new Pair<ushort, ushort>((ushort) (u >> 16), (ushort) u);
        }

        internal static int Unsplit(ushort u1, ushort u2)
        {
            var sum = (uint) u1 << 16;
            sum += u2;
            return (int) sum;
        }

        /// <summary>
        /// Yields (id, dense index) pairs in increasing dense-index order.
        /// </summary>
        public IEnumerator<KeyValuePair<int, int>> GetEnumerator()
        {
            if (m_state != State.Closed)
                throw new InvalidOperationException("cannot lookup mapping -- structure has not been closed!");

            for (int keyFirst = 0; keyFirst < BottomBucketCount; keyFirst++) {
                ushort u1 = (ushort) keyFirst;
                var l = m_elements[keyFirst];
                int valueBase = m_counts[keyFirst];
                for (int valueOffset = 0; valueOffset < l.Count; valueOffset++) {
                    ushort u2 = l[valueOffset];
                    yield return new KeyValuePair<int, int>(Unsplit(u1, u2), valueBase + valueOffset);
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private enum State { AddingElements, Closed }
    }
}   
