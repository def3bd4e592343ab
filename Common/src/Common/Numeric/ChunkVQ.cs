/*
 * Builds a one-dimensional vector quantizer: a sorted codebook of scalar codewords, each the
 * weighted mean of one contiguous run of the sorted input, and maps new values to the nearest
 * codeword. Input arrives either as a ChunkedList or as already-sorted enumerators. SortInput
 * merges it into m_data. The fast path also collapses near-equal values into weighted points held
 * in m_weight. BuildCodebook repeatedly splits the highest-variance range and lets ReShuffle move
 * range boundaries, while UniformlyFilledCodebook cuts ranges of about equal weight. Both finish
 * in CodebookAndDistortion, which fills the m_codebook that ComputeVQ and WriteCodebook read.
 * Values at or above 1e38 count as undefined and get a separate last codeword.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Common.Collections;
using Common.Utils;

namespace Common.Numeric
{
    /// <summary>
    /// After a build, m_clus holds ranges of m_data indices that follow one another without
    /// overlap, optionally ending in the undefined range, and m_codebook holds their means in the
    /// same order.
    /// </summary>
    [Serializable]
    public class ChunkVQ
    {
        /// <summary>
        /// Input values; after SortInput they are ascending, and on the fast path each entry is the
        /// mean of a run of near-equal inputs.
        /// </summary>
        protected ChunkedList<double> m_data = null;
        /// <summary>
        /// Count of inputs merged into each m_data entry; null unless the fast path ran, in which
        /// case every sum, mean and distortion is weighted by it.
        /// </summary>
        protected ChunkedList<long> m_weight = null;
        protected List<clus> m_clus = new List<clus>();
        /// <summary>
        /// When set, the last codeword is reserved for undefined values and ComputeVQ maps
        /// undefined inputs straight to it.
        /// </summary>
        protected bool m_fUndefined = false;
        protected double[] m_codebook = new double[0];
        /// <summary>
        /// True once m_data is known to be ascending, which lets SortInput read it as one stream
        /// instead of sorting chunks.
        /// </summary>
        protected bool m_sortedAlready = false;
        /// <summary>
        /// Number of codewords including the undefined one; set by CodebookAndDistortion and
        /// ReadCodebook.
        /// </summary>
        protected int m_VQSize = 0;
        /// <summary>
        /// Iteration cap for the final ReShuffle in BuildCodebook; the intermediate reshuffles use
        /// 10.
        /// </summary>
        protected int m_reShuffle = 100;
        /// <summary>
        /// Index of the codeword with the largest count, updated only by a verbose WriteCodebook or
        /// ReadCodebook.
        /// </summary>
        protected int m_MostFreqCW = 0;

        /// <summary>
        /// A range whose variance is below this is treated as constant and never split.
        /// </summary>
        public static readonly double ZEROVAR = 1.0e-60;
        /// <summary>
        /// Mean given to the undefined codeword; it is above the IsUndefined cutoff and larger than
        /// any defined mean, so the codebook stays ascending with it last.
        /// </summary>
        public static readonly double UNDEFINED_PROB = 1.1e38;
        public static readonly int ChunkSize = 1000000;

        /// <summary>
        /// Sorted input streams to merge; SortInput consumes them once and then sets this to null.
        /// </summary>
        protected IEnumerator<double>[] m_SortedEnumerators = null;

        public static bool IsUndefined(double x)
        {
            // Any value of 1e38 or more, positive infinity included, counts as undefined.
            return x >= 1.0e38;
        }

        public static bool Identical(double f1, double f2, double epsilon)
        {
            var dist = Math.Abs(f1 - f2);
            return dist < epsilon;
        }

        public static IEnumerable<double> Float2Double(IEnumerable<float> E)
        {
            foreach (var e in E)
            {
                yield return (float)e;
            }
        }

        public int MostFreqCW { get { return m_MostFreqCW; } }

        public int FinalVQSize { get { return m_codebook.Length; } }
        public double[] CODEBOOK { get { return m_codebook; } }

        public bool Undefined { get { return m_fUndefined; } set { m_fUndefined = value; } }

        /// <summary>
        /// With fSortedAlready true the chunks are not sorted, so the data must already be
        /// ascending, because splitting, reshuffling and searching all rely on that order.
        /// </summary>
        public ChunkVQ(ChunkedList<double> data, bool fSortedAlready)
        {
            m_data = data;
            m_sortedAlready = fSortedAlready;
        }

        // If you have already built the codebook...
        public ChunkVQ(List<clus> codebook)
        {
            m_clus = codebook;
        }

        public ChunkVQ()
        {
        }

        // If you don't have enough main memory to hold the entire dataset...
        public ChunkVQ(IEnumerator<double>[] SortedE)
        {
            // Each enumerator must yield ascending values; they are merged when a codebook is
            // built and can be read only once.
            m_SortedEnumerators = SortedE;
        }

        /// <summary>
        /// Returns the index of the nearest codeword, or -1 when no codebook has been built or
        /// read.
        /// </summary>
        public int ComputeVQ(double data)
        {
            if (m_fUndefined && IsUndefined(data)){
                return m_VQSize - 1;
            }
            return BinarySearch(data);
        }

        /// <summary>
        /// Cuts the sorted data into ranges of about equal total weight instead of splitting by
        /// variance, always using the weighted fast path. Returns the RMS distortion, or -1 when
        /// there is no input, fewer than two codewords are requested, or no defined value exists.
        /// </summary>
        public double UniformlyFilledCodebook(int vqSizeRequested)
        {
            if ((m_data == null && m_SortedEnumerators == null) || vqSizeRequested <= 1){
                return -1;
            }

            m_clus.Clear();
            m_fUndefined = false;
            long dataLength = SortInput(true);
            if (dataLength <= 0){
                return -1;
            }
            // One codeword is kept for undefined values, so one fewer defined range is cut.
            if (m_fUndefined){
                vqSizeRequested--;
            }

            long totalWeight = 0;
            for (long n = 0; n < dataLength; n++)
            {
                totalWeight += m_weight[n];
            }

            // Target weight per range; after each cut it is recomputed from the weight still left
            // and the number of ranges still to make.
            float prob = (float)totalWeight / vqSizeRequested;
            long runCount = 0;
            long curStart = 0;
            long remainingData = totalWeight;
            bool checkForward = true;

            // Cuts alternate. On a forward cut the point that crossed the target joins the closing
            // range; on the next cut it starts the new range instead. With ten points of weight 1
            // and four codewords: target 2.5 closes [0,2]; target 7/3 is crossed at index 5, which
            // moves to the next range, so [3,4] closes; target 2.5 closes [5,7]; target 2 closes
            // [8,9]. The range sizes are 3, 2, 3, 2.
            for (long n = 0; n < dataLength; n++)
            {
                var currentWeight = m_weight[n];
                runCount += currentWeight;
                if (runCount >= prob){
                    // Once all ranges exist, any remaining points are handled after the loop.
                    if (m_clus.Count() >= vqSizeRequested){
                        break;
                    }
                    long runLeft = 0;
                    if (checkForward)
                    {
                        Split(curStart, n, 0, 0);
                        curStart = n + 1;
                    }
                    else
                    {
                        Split(curStart, n - 1, 0, 0);
                        runCount -= currentWeight;
                        curStart = n;
                        runLeft = currentWeight;
                    }
                    remainingData -= runCount;
                    runCount = runLeft;
                    prob = (float)remainingData / (vqSizeRequested - m_clus.Count());
                    checkForward = !checkForward;
                }
            }

            // Weight left after the loop becomes a new last range. If the range count is already
            // full, it is merged into the last range instead: that range is re-split from its own
            // start to the end, and j makes Split overwrite that entry.
            if (runCount > 0){
                int j = -1;
                int end = m_clus.Count() - 1;
                curStart = m_clus[end].iEnd + 1;
                if (m_clus.Count() == vqSizeRequested){
                    curStart = m_clus[end].iStart;
                    j = end;
                }
                Split(curStart, dataLength - 1, 0, 0, j);
            }

            if (m_fUndefined)
            {
                // The undefined range covers the indices after the defined data up to the end of
                // m_data, has variance 0, and is appended last to keep the codebook ascending.
                var fi = new clus(UNDEFINED_PROB, 0, dataLength, m_data.LongCount - 1);
                m_clus.Add(fi);
            }

            double distortion = CodebookAndDistortion();

            return distortion;
        }

        // BuildCodebook: build VQ codebook
        public double BuildCodebook(int vqSizeRequested)
        {
            return BuildCodebook(vqSizeRequested, false);
        }
        /// <summary>
        /// Starts from one range over all defined data and keeps halving the range with the largest
        /// variance at its mean. Boundaries are reshuffled after every 50 new ranges and once more
        /// at the end. Stops early when no range reaches ZEROVAR, so FinalVQSize can be below the
        /// request. Returns the RMS distortion, or -1 in the same cases as UniformlyFilledCodebook.
        /// </summary>
        public double BuildCodebook(int vqSizeRequested, bool fastVQ)
        {
            if ((m_data == null && m_SortedEnumerators == null) || vqSizeRequested <= 1){
                return -1;
            }

            m_clus.Clear();
            m_fUndefined = false;

            using (var ST = new Timer("VQing..."))
            {
                long dataLength = SortInput(fastVQ);
                if (dataLength <= 0){
                    return -1;
                }
                if (m_fUndefined){
                    vqSizeRequested--;
                }

                // Builds the clustering tree
                var cl = new clus();
                int minLevel = 0;
                // With startMaxHeight false, minLevel stays 0 and the first Split yields a single
                // range. Setting it true would start from a binary tree of up to the largest power
                // of two below the requested size.
                bool startMaxHeight = false;
                if (vqSizeRequested > 1){
                    if (startMaxHeight){
                        minLevel = (int)Math.Log(vqSizeRequested, 2);
                        if ((1 << minLevel) >= vqSizeRequested){
                            minLevel--;
                        }
                    }
                }
                Split(0, dataLength - 1, 0, minLevel);
                // Split appends upper halves at the end of the list, while ReShuffle and the
                // codebook treat neighbouring entries as neighbouring ranges, so the list is
                // sorted before those steps.
                m_clus.Sort(cl);

                Logger.WriteLine("Initial codebook size = {0}", m_clus.Count);
                if (vqSizeRequested > 1){
                    if (m_clus.Count > 1){
                        ReShuffle(10, m_clus.Count);
                    }

                    int reShufflePoint = m_clus.Count;
                    while (m_clus.Count < vqSizeRequested){
                        int j = MaxVarCluster();
                        if (j < 0){
                            break;
                        }
                        // MaxVarCluster only returns ranges at or above ZEROVAR, so this always
                        // splits into two. The lower half overwrites entry j and the upper half is
                        // appended, so the count grows by exactly one and the +50 check cannot be
                        // skipped.
                        Split(m_clus[j].iStart, m_clus[j].iEnd, 0, 1, j);
                        if (m_clus.Count == reShufflePoint + 50){
                            m_clus.Sort(cl);
                            ReShuffle(10, m_clus.Count);
                            reShufflePoint = m_clus.Count;
                        }
                    }
                    m_clus.Sort(cl);
                    ReShuffle(m_reShuffle, m_clus.Count);
                    if (m_fUndefined){
                        var fi = new clus(UNDEFINED_PROB, 0, dataLength, m_data.LongCount - 1);
                        m_clus.Add(fi);
                    }
                }
            }

            double distortion = CodebookAndDistortion();

            return distortion;
        }

        /// <summary>
        /// Copies each range mean into m_codebook and returns the weighted root mean squared error
        /// of the defined data against their own range means. For values 1 and 3 in one range (mean
        /// 2), the squared errors sum to 2 over weight 2, which gives 1. Without m_data, as after
        /// the list constructor, the result is 0.
        /// </summary>
        protected double CodebookAndDistortion()
        {
            double distortion = 0;
            m_VQSize = m_clus.Count;
            m_codebook = new double[m_VQSize];

            long totalWeight = 0;
            for (int i = 0; i < m_VQSize; i++){
                m_codebook[i] = m_clus[i].mean;
                if (m_data != null){
                    // The undefined range is left out so its huge mean does not swamp the error.
                    if (i < m_VQSize - 1 || !m_fUndefined){
                        for (long j = m_clus[i].iStart; j <= m_clus[i].iEnd; j++){
                            long currentWeight = (m_weight != null) ? m_weight[j] : 1;
                            var d = m_data[j] - m_codebook[i];
                            distortion += d * d * currentWeight;
                            totalWeight += currentWeight;
                        }
                    }
                }
            }
            if (m_data != null && totalWeight > 0){
                distortion = Math.Sqrt(distortion / totalWeight);
            }

            return distortion;
        }

        /// <summary>
        /// Plain mode writes one codeword per line. Verbose mode writes a VQSize line, a column
        /// header, then index, mean and total weight for each codeword, which is the layout
        /// ReadCodebook detects. Returns false only when there is no codebook.
        /// </summary>
        public bool WriteCodebook(string filename, bool fVerbose)
        {
            if (m_codebook == null){
                return false;
            }

            // Verbose counts need one range per codeword, so output falls back to plain mode when
            // m_clus is shorter, for example after ReadCodebook.
            if (fVerbose && (m_clus == null || m_clus.Count < m_VQSize)){
                fVerbose = false;
            }
            StreamWriter cw = new StreamWriter(filename);
            if (fVerbose){
                cw.WriteLine("VQSize {0}", m_VQSize);
                cw.WriteLine("Codeword\tMean\tCount");
            }

            m_MostFreqCW = 0;
            long mostDenseCWcount = -1;
            for (int i = 0; i < m_VQSize; i++)
            {
                if (fVerbose && m_clus != null){
                    var currentWeight = m_clus[i].iEnd - m_clus[i].iStart + 1;
                    if (m_weight != null){
                        currentWeight = 0;
                        for (long j = m_clus[i].iStart; j <= m_clus[i].iEnd; j++){
                            currentWeight += m_weight[j];
                        }
                    }
                    cw.WriteLine("{0,8} {1}\t{2}", i, m_codebook[i], currentWeight);
                    // The strict comparison keeps the first codeword on ties.
                    if (currentWeight > mostDenseCWcount) {
                        mostDenseCWcount = currentWeight;
                        m_MostFreqCW = i;
                    }
                }else{
                    cw.WriteLine("{0}", m_codebook[i]);
                }
            }

            cw.Close();

            return true;
        }
        // returns number of codewords in the codebook; -1 if error
        public int ReadCodebook(string filename)
        {
            bool fVerbose = false;
            var vals = new List<double>();

            m_VQSize = 0;
            m_MostFreqCW = 0;
            long mostDenseCWcount = -1;
            using (StreamReader sr = new StreamReader(filename))
            {
                string s = sr.ReadLine();
                if (s == null){
                    // An empty file returns 0 and leaves the current codebook unchanged.
                    return 0;
                }

                // A first line matching this pattern marks verbose format. The next line is the
                // column header and is skipped, and a file holding only the size line returns -1.
                Regex pat = new Regex("VQSize (\\d+)");
                var m = pat.Match(s);
                fVerbose = m.Success;
                if (fVerbose){
                    m_VQSize = int.Parse(m.Groups[1].Value);
                    s = sr.ReadLine();
                    if (s == null){
                        return -1;
                    }
                    s = sr.ReadLine();
                }

                while (s != null)
                {
                    var parts = Text.WhitespaceTokenize.TokenizeToArray(s);
                    double cw = 0;
                    if (fVerbose){
                        var index = int.Parse(parts[0]);
                        cw = double.Parse(parts[1]);
                        var currentWeight = long.Parse(parts[2]);
                        vals.Add(cw);
                        // The index is taken as written in the file; on equal counts the earlier
                        // line wins.
                        if (currentWeight > mostDenseCWcount){
                            mostDenseCWcount = currentWeight;
                            m_MostFreqCW = index;
                        }
                    }else{
                        cw = double.Parse(parts[0]);
                        vals.Add(cw);
                    }
                    // Any undefined codeword switches on the undefined mapping used by ComputeVQ.
                    if (IsUndefined(cw)){
                        m_fUndefined = true;
                    }

                    s = sr.ReadLine();
                }
            }

            // In verbose mode the header size must match the number of data lines.
            if (fVerbose && vals.Count != m_VQSize){
                return -1;
            }
            m_VQSize = vals.Count;
            m_codebook = vals.ToArray();

            return m_VQSize;
        }

        #region Private methods

        // ReShuffle: Re-do the clustering continuously until either converged or given # of iterations.
        // m_clus already contains codebook, build new codebook from m_clus
        // Make sure each cluster has one unique section of the input data.
        // That is, data from j-th cluster come before (i+1)-th cluster, and after i-th cluster.
        private int ReShuffle(int MaxIters, int vqsize)
        {
            int iter;
            bool done = true;
            var lastpos = m_clus[vqsize - 1].iEnd;
            Logger.WriteLine("Re-shuffle at codebook size {0}", vqsize);

            // Each iteration visits every neighbouring pair once. done records whether any
            // boundary moved, and looping stops after an iteration with no move or after MaxIters.
            for (iter = 0; iter < MaxIters && done != false; iter++)
            {
                done = false;
                for (int i = 1; i < vqsize; i++)
                {
                    // Forward check: step down from the end of the lower range while a point lies
                    // above the lower mean and is closer to the upper mean. With means 2 and 10, a
                    // trailing 7 gives d = 5 and k = 3, so it moves to the upper range.
                    long j = m_clus[i - 1].iEnd;
                    // look forward
                    while (true){
                        var d = m_data[j] - m_clus[i - 1].mean;
                        if (d <= 0){
                            break;
                        }
                        double k = m_clus[i].mean - m_data[j];
                        if (d <= k){
                            break;
                        }
                        j--;
                    }
                    // we moved in the middle
                    if (j < m_clus[i - 1].iEnd){
                        // Both ranges are recomputed around the new boundary, so later pairs and
                        // the next iteration see the updated means.
                        Split(m_clus[i - 1].iStart, j, 0, 0, i - 1);
                        Split(j + 1, m_clus[i].iEnd, 0, 0, i);
                        done = true;
                    }else{  // look backward
                        // Mirror of the forward check: step up from the start of the upper range
                        // while a point lies below the upper mean and is closer to the lower mean.
                        j = m_clus[i].iStart;
                        while (true){
                            var d = m_clus[i].mean - m_data[j];
                            if (d <= 0){
                                break;
                            }
                            double k = m_data[j] - m_clus[i - 1].mean;
                            if (d <= k){
                                break;
                            }
                            j++;
                        }
                        if (j > m_clus[i].iStart){
                            Split(m_clus[i - 1].iStart, j - 1, 0, 0, i - 1);
                            Split(j, m_clus[i].iEnd, 0, 0, i);
                            done = true;
                        }
                    }  // m_data[j] is in the middle of clusters
                }  // for clusters
            }  // for iterations
            // An iteration with no move is not counted, so the result is the number of iterations
            // that changed a boundary.
            if (!done){
                iter--;
            }

            Logger.WriteLine("\t{0} Iterations of re-shuffling", iter);
            return iter;
        }

        // BinarySearch: this is where we assign a VQ codeword to a test value
        private int BinarySearch(double d)
        {
            if (m_VQSize <= 0){
                return -1;
            }

            // Bisection over the ascending codebook returns at once on an exact match. Otherwise
            // the closest of the final probe i and its two neighbours is chosen. For codebook 1,
            // 4, 9 and value 5, the probes are 4 then 9, i ends at 2, and index 1 (distance 1)
            // beats index 2 (distance 4).
            int iLow = 0, iHigh = m_VQSize;
            int i = 0;
            while (iLow < iHigh){
                i = (iHigh - iLow) / 2 + iLow;
                if (d > m_codebook[i]){
                    iLow = i + 1;
                }else if (d < m_codebook[i]){
                    iHigh = i;
                }else{
                    return i;
                }
            }
            int jj = i;
            double diff = Math.Abs(d - m_codebook[jj]);
            if (i + 1 < m_VQSize){
                double diff2 = Math.Abs(d - m_codebook[i + 1]);
                if (diff2 < diff){
                    jj = i + 1;
                    diff = diff2;
                }
            }
            if (i - 1 >= 0){
                double diff3 = Math.Abs(d - m_codebook[i - 1]);
                if (diff3 < diff){
                    jj = i - 1;
                    diff = diff3;
                }
            }

            return jj;
        }

        private int MaxVarCluster()
        {
            // Returns the first range with the largest variance. It returns -1 when the list is
            // empty or even the largest variance is under ZEROVAR, which ends splitting.
            double maxvar = -1.0;
            int maxc = -1;
            for (int i = 0; i < m_clus.Count; i++){
                if (m_clus[i].var > maxvar){
                    maxvar = m_clus[i].var;
                    maxc = i;
                }
            }

            if (maxvar < ZEROVAR){
                return -1;
            }

            return maxc;
        }

        // Split heuristics: splits input data recursively until stopLevel.
        // You can specify how many clusters you want in the end by this parameter.
        // startMaxHeight=false is good heuristics.  i.e., minimum # of levels is 0.
        // if stopLevel == 0, then VQ size == 1.
        // if stopLevel == 1, then VQ size = 2 (min, max).
        // if stopLevel == 2, then VQ size = 4.
        // if stopLevel == n, then VQ size = 2^n.
        // Also maxc is used to replace the given cluster, unless maxc < 0.
        private void Split(long iStart, long iEnd, int currLevel, int stopLevel, int maxc = -1)
        {
            double sum = 0;
            double mean = 0;
            double var = 0;
            // mean
            if (m_weight != null){
                long totalWeight = 0;
                for (long i = iStart; i <= iEnd; i++){
                    sum += m_data[i] * m_weight[i];
                    totalWeight += m_weight[i];
                }
                mean = sum / totalWeight;

                 // Computes variance
                sum = 0;
                for (long i = iStart; i <= iEnd; i++){
                    double d = m_data[i] - mean;
                    sum += d * d * m_weight[i];
                }
                // Variance here is the weighted sum of squared deviations, not divided by the
                // weight, so among ranges with equal spread MaxVarCluster prefers the one holding
                // more points.
                var = sum;
            }else{
                for (long i = iStart; i <= iEnd; i++){
                    sum += m_data[i];
                }
                mean = sum / (iEnd - iStart + 1);

                // Computes variance
                sum = 0;
                for (long i = iStart; i <= iEnd; i++){
                    double d = m_data[i] - mean;
                    sum += d * d;
                }
                var = sum;
            }

            // A range stops at the target depth or when its values are effectively equal. The
            // result overwrites entry maxc when one is given and is appended otherwise.
            if (currLevel == stopLevel || var < ZEROVAR){
                if (maxc >= 0){
                    m_clus[maxc].iStart = iStart;
                    m_clus[maxc].iEnd = iEnd;
                    m_clus[maxc].mean = mean;
                    m_clus[maxc].var = var;
                }else{
                    clus cl = new clus(mean, var, iStart, iEnd);
                    m_clus.Add(cl);
                }
            }else{
                // Because the data are sorted, the first index above the mean separates values at
                // or below the mean from values above it; for 1, 2, 6 (mean 3) the halves are
                // [1,2] and [6]. Only the lower half inherits maxc.
                long j = iStart;
                while (j <= iEnd){
                    if (m_data[j] > mean){
                        break;
                    }
                    j++;
                }
                Split(iStart, j - 1, currLevel + 1, stopLevel, maxc);
                Split(j, iEnd, currLevel + 1, stopLevel, -1);
            }
        }

        // Initializes m_data and m_weight using input enumerators (assume each enumerator gives sorted numbers)
        // This allows applying ChunkVQ without sorting the data (since we want to use external sorting mechanism).
        // Note that this algorithm is basically the external merge sort, which is quite fast when data are already sorted.
        protected long FastVQInitDataGivenEnum(IEnumerator<double>[] sorted_data)
        {
            ChunkedList<double> X = new ChunkedList<double>(ChunkSize);
            m_weight = new ChunkedList<long>(ChunkSize);
            var cData = new OneVarStats();
            // num starts at double.MinValue so the first value always opens a run.
            double num = double.MinValue;
            long numInputDataPoints = 0;

            foreach (var e in MergeSortedCollections(sorted_data))
            {
                var f = (double)e;
                numInputDataPoints++;
                // A value within 1e-6 of the run's first value joins the run; otherwise the run is
                // emitted as its mean, weighted by its count. Distance is measured from the first
                // value, not the previous one: 1.0, 1.0000005, 1.0000012 gives the run {1.0,
                // 1.0000005}, and a new run starts at 1.0000012.
                if (!Identical(f, num, 1.0e-06)){
                    if (cData.LongCount > 0){
                        X.Add(cData.Mean);
                        m_weight.Add(cData.LongCount);
                    }
                    cData.Clear();
                    num = f;
                }
                cData.AddItem(f);
            }
            if (cData.LongCount > 0){
                X.Add(cData.Mean);
                m_weight.Add(cData.LongCount);
            }

            if (m_data != null){
                m_data.Clear();
            }
            // m_weight now lines up with the new m_data index by index.
            m_data = X;
            Logger.WriteLine("InitFastVQ: {0:#,0}/{1:#,0} data clusters initially", m_data.LongCount, numInputDataPoints);

            return m_data.LongCount;
        }

        // Initializes m_data using input enumerators (assume each enumerator gives sorted numbers)
        protected long InitDataGivenEnum(IEnumerator<double>[] enumerators)
        {
            ChunkedList<double> chunkedList = new ChunkedList<double>(ChunkSize);
            // Keeps every value, unweighted, in merged order.
            foreach (var e in MergeSortedCollections(enumerators))
            {
                var f = (double) e;
                chunkedList.Add(f);
            }
            Logger.WriteLine("{0:#,0} sorted doubles to be VQed...", chunkedList.LongCount);

            if (m_data != null){
                m_data.Clear();
            }
            m_data = chunkedList;

            return m_data.LongCount;
        }

        private IEnumerable<double> MergeSortedCollections(IEnumerator<double>[] enumerators)
        {
            // A single source is passed through unchanged.
            if (enumerators.Length == 1){
                var eCurrent = enumerators[0];
                while (eCurrent.MoveNext()){
                    yield return eCurrent.Current;
                }
            }else{
                // k-way merge: the queue holds at most one pending value per source, tagged with
                // its source index. Each dequeue is refilled from the same source, so the output
                // follows the comparer's order over the heads of the sources.
                var pq = new PriorityQueue<Pair<double, int>>(new FirstPairComparer<double, int>(false));
                for (int i = 0; i < enumerators.Length; i++){
                    if (enumerators[i].MoveNext()){
                        pq.Enqueue(new Pair<double, int>(enumerators[i].Current, i));
                    }
                }
                while (pq.Count > 0){
                    var pMin = pq.Dequeue();
                    yield return pMin.First;
                    int index = pMin.Second;
                    var eMin = enumerators[index];
                    if (eMin.MoveNext()){
                        pq.Enqueue(new Pair<double, int>(eMin.Current, index));
                    }
                }
            }
        }

        // Sorts the chunks of m_data (unless already sorted) and re-initializes m_data with the merged sorted data.
        // SortInput() finds undefined value(s) at the end of the sorted data and sets the flag accordingly.
        // Returns the number of defined data values.
        private long SortInput(bool fastVQ)
        {
            if (m_data == null && m_SortedEnumerators == null){
                return 0;
            }

            long dataLength = -1;
            // Raw unweighted data are turned into streams here: chunks are sorted separately and
            // merged later, or an already sorted list is read as one stream.
            if (m_SortedEnumerators == null && m_weight == null){
                if (!m_sortedAlready){
                    Logger.WriteLine("Sorting {0:#,0} doubles in {1} chunks...", m_data.LongCount, m_data.NumChunks);
                    m_SortedEnumerators = m_data.SortChunks();
                }else{
                    m_SortedEnumerators = new IEnumerator<double>[1];
                    m_SortedEnumerators[0] = m_data.GetEnumerator();
                }
            }

            if (m_SortedEnumerators == null){
                // an earlier fast run merged m_data into weighted points (m_weight): use them as they are
            }else if (fastVQ){
                FastVQInitDataGivenEnum(m_SortedEnumerators);
            }else{
                InitDataGivenEnum(m_SortedEnumerators);
            }
            // The merge has consumed the streams, so they are dropped.
            m_SortedEnumerators = null;

            // Undefined values sort to the end, so the scan starts from the last entry. dataLength
            // becomes the count of defined entries and stays -1 when the data are empty or nothing
            // is defined.
            for (long n2 = m_data.LongCount - 1; n2 >= 0; n2--)
            {
                if (IsUndefined(m_data[n2])){
                    m_fUndefined = true;
                }else{
                    dataLength = n2 + 1;
                    break;
                }
            }

            if (dataLength > 0){
                Logger.WriteLine("min={0}, max={1}", m_data[0], m_data[dataLength - 1]);
            }
            if (m_fUndefined){
                Logger.WriteLine("Contains undefined value/");
            }
            // Later builds reuse the merged m_data without sorting again.
            m_sortedAlready = true;

            return dataLength;
        }

        #endregion
    }
}
