/*
 * Stores a trained parameter vector compactly, keeping each nonzero weight as a one-byte index
 * into a 256-entry codebook and filing it under the high and low 16-bit halves of its feature id.
 * The constructor takes a closed CompactRangeMap, whose dense indices select entries of the
 * parameter vector. It builds the codebook first, then walks the map's buckets in order, dropping
 * near-zero weights and encoding the rest. TryGetValue splits a feature id the same way and
 * decodes the stored byte.
 */
namespace Common.DependencyParsing
{
    using System;
    using System.Collections.Generic;
    using Common.Collections;
    using Common.IO;
    using Common.Numeric;

    public class CompactParamVector
    {
        /// <summary>
        /// Number of weights kept after dropping those with magnitude at or below 1e-10; Load
        /// restores it from the file rather than recounting.
        /// </summary>
        public int m_featureCount;
        /// <summary>
        /// Indexed by the high 16 bits of a feature id; each list holds the sorted low halves kept
        /// in that bucket, in the same order as the bytes in m_params.
        /// </summary>
        public List<ushort>[] m_tailValues;
        public byte[][] m_params;
        /// <summary>
        /// 256 representative values; FindRep's binary search relies on them being in ascending
        /// order.
        /// </summary>
        public double[] m_codebook;
        private QuantizationMethod m_quant = QuantizationMethod.Uniform;

        private enum QuantizationMethod { Medians, DedupedMedians, Uniform }

        public CompactParamVector(CompactRangeMap featureIdMap, double[] paramVector)
        {
            // The codebook must exist before BuildRepresentation, since FindRep reads it for every
            // kept weight.
            m_codebook = Quantize(paramVector);
            BuildRepresentation(featureIdMap, paramVector);
        }

        private void BuildRepresentation(CompactRangeMap featureIdMap, double[] paramVector)
        {
            // Array.Clone copies only the array, so buckets with no dropped weights keep sharing
            // their list with featureIdMap; only truncated buckets get a list of their own.
            m_tailValues = (List<ushort>[]) featureIdMap.m_elements.Clone();
            m_params = new byte[CompactRangeMap.BottomBucketCount][];

            int offset = 0;
            m_featureCount = 0;
            for (int bucket = 0; bucket < CompactRangeMap.BottomBucketCount; bucket++) {
                var tailValues = m_tailValues[bucket];
                if (tailValues == null) {
                    m_tailValues[bucket] = null;
                    m_params[bucket] = null;
                    continue;
                }

                // zero-valued parameters are dropped; count the nonzero values
                // first to size the arrays before copying.
                int paddedLength = 0;
                int copyOffset = offset;
                for (int i = 0; i < tailValues.Count; i++)
                    if (Math.Abs(paramVector[copyOffset++]) > 1e-10)
                        paddedLength++;

                m_featureCount += paddedLength;

                // When some weights were dropped, a fresh list takes only the surviving tail
                // values, still ascending, so TryGetValue's BinarySearch stays valid;
                // truncTailValues keeps the full list for the copying pass.
                bool trunc = (paddedLength != tailValues.Count);
                List<ushort> truncTailValues = tailValues;
                if (trunc)
                    tailValues = m_tailValues[bucket] = new List<ushort>(paddedLength);

                byte[] trelms = m_params[bucket] = new byte[paddedLength];
                int truncLength = 0;
                for (int i = 0; i < truncTailValues.Count; i++) {
                    double datum = paramVector[offset++];
                    if (Math.Abs(datum) > 1e-10) {
                        if (trunc)
                            tailValues.Add(truncTailValues[i]);
                        trelms[truncLength++] = FindRep(datum);
                    }
                }

                if (truncLength != paddedLength)
                    throw new Exception("internal inconsistency -- count should have been " + paddedLength + " but was " + truncLength);
            }

            // A parameter vector longer or shorter than the map's total element count leaves
            // offset unequal to its length.
            if (offset != paramVector.Length)
                throw new Exception("CompactRangeMap size did not match parameter vector dimension!");
        }

        /// <summary>
        /// Binary search over the ascending codebook that returns an exact match at once, otherwise
        /// the probed entry with the smallest absolute difference; with the codebook spanning -1 to
        /// 1, 0.5 returns entry 191 (about 0.498) rather than 192 (about 0.506).
        /// </summary>
        private byte FindRep(double d)
        {
            int lo = 0;
            int hi = CompactRangeMap.SupportCount;
            var bestMatch = new Argmax<double, byte>();

            while (lo < hi) {
                int m = lo + (hi - lo)/2;
                double diff = d - m_codebook[m];
                if (diff == 0)
                    return (byte) m;
                bestMatch.Update(-Math.Abs(diff), (byte) m);
                if (diff < 0)
                    hi = m;
                else
                    lo = m + 1;
            }
            return bestMatch.Backtrace;
        }

        private double[] Quantize(double[] paramVector)
        {
            // Spreads 256 evenly spaced values from the minimum to the maximum inclusive; with min
            // -1 and max 1, entry i is -1 + 2i/255, so entry 0 is -1 and entry 255 is 1.
            if (m_quant == QuantizationMethod.Uniform) {
                double min = double.PositiveInfinity;
                double max = double.NegativeInfinity;
                foreach (double v in paramVector) {
                    double vd = v;
                    min = Math.Min(vd, min);
                    max = Math.Max(vd, max);
                }
                double interval = max - min;
                double[] uniformCodeBook = new double[CompactRangeMap.SupportCount];
                for (int i = 0; i < CompactRangeMap.SupportCount; i++)
                    uniformCodeBook[i] = min + interval * i / 255;
                return uniformCodeBook;
            }

            // The median methods split the sorted values into 256 equal runs and take the middle
            // element of each; with 2560 values, entry i is sorted[10i + 5].
            var sorted = (double[]) paramVector.Clone();
            Array.Sort(sorted);

            int length = m_quant == QuantizationMethod.DedupedMedians ? RemoveDups(sorted) : sorted.Length;
            double n = length;
            double interv = n / CompactRangeMap.SupportCount;
            var mediansCodeBook = new double[CompactRangeMap.SupportCount];
            for (int i = 0; i < CompactRangeMap.SupportCount; i++) {
                double m = interv*i + interv/2;
                Console.WriteLine("{0} - {1} ::= {2}", sorted[(int) interv * i], sorted[(int) interv * (i + 1)], sorted[(int) m]);
                mediansCodeBook[i] = sorted[(int) m];
            }
            return mediansCodeBook;
        }

        /// <summary>
        /// Compacts distinct values to the front of the sorted array in place and returns how many
        /// there are; slots past that count keep stale values.
        /// </summary>
        private int RemoveDups(double[] sorted)
        {
            int newLength = 1;
            for (int i = 1; i < sorted.Length; i++)
                if (sorted[i] != sorted[i - 1])
                    sorted[newLength++] = sorted[i];

            return newLength;
        }

        public CompactParamVector(string filename)
        {
            Load(filename);
        }

        public CompactParamVector(SerializationBuffer sb)
        {
            Load(sb);
        }

        public void Save(string filename)
        {
            using (var sb = new SerializationBuffer(filename, System.IO.FileAccess.Write)) {
                Save(sb);
            }
        }

        protected void Load(string filename)
        {
            using (var sb = new SerializationBuffer(filename, System.IO.FileAccess.Read)) {
                Load(sb);
            }
        }

        /// <summary>
        /// Layout per bucket is an int count followed by that many (short tail value, byte codebook
        /// index) pairs, with a null bucket writing count 0; then the 256 codebook doubles and the
        /// feature count. Load reads in exactly this order.
        /// </summary>
        public void Save(SerializationBuffer sb)
        {
            for (int bucket = 0; bucket < CompactRangeMap.BottomBucketCount; bucket++) {
                var tvlist = m_tailValues[bucket];
                var params_ = m_params[bucket];
                if (tvlist == null) {
                    sb.WriteInt(0);
                    continue;
                }
                sb.WriteInt(tvlist.Count);
                for (int i = 0; i < tvlist.Count; i++) {
                    sb.WriteShort((short) tvlist[i]);
                    sb.WriteByte(params_[i]);
                }
            }

            for (int i = 0; i < CompactRangeMap.SupportCount; i++)
                sb.WriteDouble(m_codebook[i]);

            sb.WriteInt(m_featureCount);
        }

        protected void Load(SerializationBuffer sb)
        {
            m_tailValues = new List<ushort>[CompactRangeMap.BottomBucketCount];
            m_params = new byte[CompactRangeMap.BottomBucketCount][];
            for (int bucket = 0; bucket < CompactRangeMap.BottomBucketCount; bucket++) {
                int length = sb.ReadInt();
                // Buckets saved with count 0 stay null here, which TryGetValue treats as holding
                // no features.
                if (length == 0)
                    continue;

                var tvlist = m_tailValues[bucket] = new List<ushort>(length);
                var params_ = m_params[bucket] = new byte[length];

                for (int i = 0; i < length; i++) {
                    tvlist.Add(sb.ReadShort());
                    params_[i] = sb.ReadByte();
                }
            }

            m_codebook = new double[CompactRangeMap.SupportCount];
            for (int i = 0; i < CompactRangeMap.SupportCount; i++)
                m_codebook[i] = sb.ReadDouble();

            m_featureCount = sb.ReadInt();
        }

        /// <summary>
        /// Takes the original feature id, not a dense index. Returns false with param 0 when the
        /// bucket is null or the low half is absent, which includes weights dropped as near zero.
        /// </summary>
        public bool TryGetValue(int featureId, out double param)
        {
            param = 0;

            Pair<ushort, ushort> split = CompactRangeMap.Split(featureId);
            var tailValues = m_tailValues[split.First];

            if (tailValues == null)
                return false;

            int index = tailValues.BinarySearch(split.Second);

            if (index < 0)
                return false;

            // The stored byte indexes the codebook, so the returned value is the quantized weight,
            // not the exact trained one.
            param = m_codebook[m_params[split.First][index]];
            return true;
        }

        public int Features { get { return m_featureCount; } }
    }
}
