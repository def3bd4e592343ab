namespace Common.LanguageModeling
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using Microsoft.MT;
    using Common.Collections;
    using Common.IO;
    using Common.Text;
    using Common.Utils;

    public class LanguageModelCache : ILanguageModel, IDisposable
    {
        // max time to wait between PrefetchDone event waits
        protected const int MAX_PREFETCH_WAIT_TIME = 100;

        // max size of the prefetch list before the querying thread blocks
        public const int MAX_PREFETCH_LIST_SIZE = 1000;

        // initial capacity of the cached probabilities
        protected const int MAX_LM_SIZE = 1000 * 1000;

        // threshold for detecting invalid probabilities
        private const double EPSILON = 1e292;

        // returns this marker value if there is a failure to lookup prefetch lists
        protected const double LOOKUP_ERROR = double.MaxValue;

        // returns this marker value if the model server pool has no active servers
        private const double NO_ACTIVE_SERVER_IN_POOL_ERROR = 1.7976931348623155e+308;

        #region Members
        // some unique id for this class instance for DebugPrint
        protected int m_iCacheId;

        // number of cache hits, for performance monitoring only
        // also counts illegal ngram cache hits!
        protected int m_iHitCount = 0;

        // number of n-grams in the cache
        protected int m_iNGrams = 0;

        // a layered LM or the LM server if this is the bottom of the LM stack
        protected ILanguageModel m_lmWrapped;
        /// <summary>
        /// FlushCache bumps m_iCacheGeneration, and m_iPrefetchGeneration catches up at the end of
        /// the flush. While they differ, prefetch results are discarded.
        /// </summary>
        protected int m_iCacheGeneration;
        protected int m_iPrefetchGeneration;
        
        // a thread that does lookups in the background and caches them for the querying thread
        protected Thread m_prefetchThread;
        
        // is the prefetching enabled and running?
        protected bool m_bAsyncBulk;

        /// <summary>
        /// Selects m_NGramCache instead of m_ht for mapping an ngram to its slot.
        /// </summary>
        protected bool m_bUsePackedID = false;

        // signals to the prefetch thread that it should shut down
        protected bool m_bShutDown = false;

        /// <summary>
        /// Without a wrapped model this reports TargetWord and ignores writes.
        /// </summary>
        public LMTokenType LMTokenType
        {
            get
            {
                if (m_lmWrapped != null)
                {
                    return m_lmWrapped.LMTokenType;
                }
                return LMTokenType.TargetWord;
            }
            set
            {
                if (m_lmWrapped != null)
                {
                    m_lmWrapped.LMTokenType = value;
                }
            }
        }

        public string ContextId
        {
            get { return m_ContextId; }
            set { m_ContextId = value; }
        }
        private string m_ContextId = "LanguageModelCache_CId";
        #endregion

        /// <summary>
        /// No wrapped model is set, so members that forward to it need WrappedLM to be set first.
        /// </summary>
        public LanguageModelCache()
            : this(null, false)
        {
        }

        #region Data
        /// <summary>
        /// Used when PackedID is off. It maps a normalised ngram to its slot in m_ldLogprobs.
        /// </summary>
        protected HashTrie m_ht = new HashTrie();

        // dynamically resized probability storage for logprobs
        protected List<double> m_ldLogprobs = new List<double>(MAX_LM_SIZE);
        /// <summary>
        /// Guards the writes and list swaps of m_ldLogprobs that are shared with the prefetch
        /// thread.
        /// </summary>
        protected object m_ldLogprobsLock = new object();

        // simple dictionary for PackedID to node id
        protected Dictionary<UInt64, int> m_NGramCache = new Dictionary<UInt64, int>(MAX_LM_SIZE);

        // Mechanism used for two-way communication between querying thread (this class)
        // and the preftching thread: prefetch list to store ngrams to lookup from the 
        // querying thread to the prefetching thread. The prefetching thread reads this list 
        // and tries to retrieve the probabilities as quick as possible for better performance. 
        protected List<int[]> m_PrefetchList = new List<int[]>();
        /// <summary>
        /// Parallel to m_PrefetchList: entry i holds the slot of ngram i.
        /// </summary>
        protected List<int> m_PrefetchList_CacheLocations = new List<int>();

        // This is the alternate copy of the m_PrefetchList. The prefetch thread swaps the lists,
        // so the querying thread can keep adding ngrams while the previous batch is looked up.
        protected List<int[]> m_PrefetchList_alt = new List<int[]>();
        protected List<int> m_PrefetchList_alt_CacheLocations = new List<int>(); // Unsynchronized: is only accessed inside m_PrefetchListLock

        // this lock object protects the access to the m_PrefetchList and m_PrefetchList_CacheLocations (both) 
        // lists. this has to be an explicit lock object, because the locked section encloses more than one 
        // access to the lists.
        protected object m_PrefetchListLock = new object();

        // this event is in signalled state, if the m_PrefetchList size is < MAX_PREFETCH_LIST_SIZE,
        // otherwise it is in non-signalled state
        protected ManualResetEvent m_PrefetchListNotTooBig = new ManualResetEvent(true);

        // this is the event that tells the prefetch thread that there are now lookups to prefetch in the list
        protected AutoResetEvent m_PrefetchListBecameNoneEmpty = new AutoResetEvent(true);

        // this event is set each time a prefetchlist has been filled with values
        protected AutoResetEvent m_PrefetchDone = new AutoResetEvent(true);

        protected int m_TotalPrefetchMaxWait = 10000; // must be larger than the network request time (10s default)

        // this event is in unsignalled state, when a Prefetch is done and in signalled
        // state when all lookups are completed.
        protected ManualResetEvent m_BulkLoadEndEvent = new ManualResetEvent(true);
        #endregion

        public LanguageModelCache(ILanguageModel ilm, bool bAsyncBulkEnabled)
        {
            AsyncBulkMode = bAsyncBulkEnabled;
            m_iCacheId = s_iNextCacheId++;
            m_lmWrapped = ilm;
        }

        public bool UsePackedID
        {
            set
            {
                // The 4-gram limit matches the four 16-bit fields of GetHashCodeForIntArray4. A
                // wrapped model must be set before this is turned on; turning it off never touches
                // the wrapped model.
                if (value && m_lmWrapped.NGramOrder > 4)
                {
                    throw new InvalidOperationException("PackedID is currently only supported for upto 4-gram LMs");
                }

                m_bUsePackedID = value;
            }

            get { return m_bUsePackedID; }
        }

        // should the LM Cache be in async mode.
        // turning this on enables the prefetch thread
        public bool AsyncBulkMode
        {
            get { return m_bAsyncBulk; }
            set
            {
                // The thread is started only once and keeps running if the mode is later turned
                // off; only Dispose stops it.
                m_bAsyncBulk = value;
                if (m_bAsyncBulk && m_prefetchThread == null)
                {
                    m_prefetchThread = new Thread(PrefetchThread);
                    m_prefetchThread.Name = "LM_PrefetchThread";
                    m_prefetchThread.IsBackground = true;
                    m_prefetchThread.Start();
                }
            }
        }

        #region Layered LM Implementation
        // The underlying language model wrapped by this object.  
        public ILanguageModel WrappedLM
        {
            get { return m_lmWrapped; }
            set
            {
                // The finally installs the new model even when flushing the old one throws, for
                // example on a FlushCache timeout. The old model is not disposed here.
                try
                {
                    if (m_lmWrapped != null)
                    {
                        FlushCache();
                        m_lmWrapped.FlushVocabMap();
                    }
                }
                finally
                {
                    m_lmWrapped = value;
                }
            }
        }

        // only flush the vocab, keep the cache alone
        public void FlushVocabMap()
        {
            if (m_lmWrapped != null)
            {
                m_lmWrapped.FlushVocabMap();
            }
        }
        #endregion

        // save this LM to a file
        public void Save(string sFilename)
        {
            using (TextWriter wr = new StreamWriter(sFilename, false, new System.Text.UTF8Encoding(false)))
            {
                // Text layout: the ngram count, the trie, the storage count, then one log
                // probability per line.
                wr.WriteLine(m_iNGrams);
                if (m_bUsePackedID)
                {
                    throw new InvalidOperationException("LM Cache Save not supported for PackedID configuration.");
                }
                m_ht.Save(wr);
                wr.WriteLine(m_ldLogprobs.Count);
                for (int i = 0; i < m_ldLogprobs.Count; i++)
                {
                    wr.WriteLine(m_ldLogprobs[i]);
                }
            }
        }

        // load an LM from a file
        public void Load(string sFilename)
        {
            using (TextReader rd = new StreamReader(sFilename, new System.Text.UTF8Encoding(false)))
            {
                m_iHitCount = 0;
                // The PackedID dictionary is neither saved nor rebuilt, so both loaders refuse
                // that mode.
                m_iNGrams = int.Parse(rd.ReadLine());
                if (m_bUsePackedID)
                {
                    throw new InvalidOperationException("LM Cache Load not supported for PackedID configuration.");
                }
                m_ht = new HashTrie();
                m_ht.Load(rd);
                int iSize = int.Parse(rd.ReadLine());
                m_ldLogprobs = new List<double>(iSize);
                for (int i = 0; i < iSize; i++)
                {
                    m_ldLogprobs.Add(double.Parse(rd.ReadLine()));
                }
            }
        }

        public void SaveBinary(string sFilename)
        {
            using (SerializationBuffer buffOut = new SerializationBuffer(
                    new FileStream(sFilename, FileMode.Create, FileAccess.Write, FileShare.Read, 0x100000, FileOptions.SequentialScan)
                    , FileAccess.Write, true, 0x100000))
            {
                // Same layout as Save, written in binary through 1 MiB buffers.
                buffOut.WriteInt(m_iNGrams);
                if (m_bUsePackedID)
                {
                    throw new InvalidOperationException("LM Cache SaveBinary not supported for PackedID configuration.");
                }
                m_ht.SaveBinary(buffOut);
                buffOut.WriteInt(m_ldLogprobs.Count);
                for (int i = 0; i < m_ldLogprobs.Count; i++)
                {
                    buffOut.WriteDouble(m_ldLogprobs[i]);
                }
            }
        }

        public void LoadBinary(string sFilename)
        {
            using (SerializationBuffer buffIn = new SerializationBuffer(
                    new FileStream(sFilename, FileMode.Open, FileAccess.Read, FileShare.Read, 0x100000, FileOptions.SequentialScan)
                    , FileAccess.Read, true, 0x100000))
            {
                m_iHitCount = 0;
                m_iNGrams = buffIn.ReadInt();
                if (m_bUsePackedID)
                {
                    throw new InvalidOperationException("LM Cache LoadBinary not supported for PackedID configuration.");
                }
                m_ht = new HashTrie();
                m_ht.LoadBinary(buffIn);
                int iSize = buffIn.ReadInt();
                m_ldLogprobs = new List<double>(iSize);
                for (int i = 0; i < iSize; i++)
                {
                    m_ldLogprobs.Add(buffIn.ReadDouble());
                }
            }
        }

        public void Dispose()
        {
            // Set first so that the prefetch thread leaves its loop within one 100 ms wait.
            this.m_bShutDown = true;
            if (this.m_prefetchThread != null)
            {
                // the prefetch thread should die in less than 200 ms, but wait at most this long before considering it locked up
                if (!this.m_prefetchThread.Join(200))
                {
                    // kill it for real
                    this.m_prefetchThread.Abort();
                }
            }
            if (m_lmWrapped != null)
            {
                // The cache disposes the model it wraps.
                m_lmWrapped.Dispose();
            }

            m_lmWrapped = null;
            m_prefetchThread = null;
        }

        // adapt position parameters for ULM settings
        protected void NormalizeLength(int iOffset, int iLength, out int iStart, out int iLenShorter)
        {
            // Keeps the last min(order, length) tokens. For example, order 4, offset 2 and length
            // 6 give a length of 4 starting at 4.
            iLenShorter = Math.Min(this.NGramOrder, iLength);
            iStart = iOffset + iLength - iLenShorter;
        }

        /// <summary>
        /// Copy the token range [iOffset..iOffset+iLength) into a new array
        /// </summary>
        /// <returns>The clone.</returns>
        /// <param name="iiToks">Ii toks.</param>
        /// <param name="iOffset">I offset.</param>
        /// <param name="iLength">I length.</param>
        protected int[] Clone(int[] iiToks, int iOffset, int iLength)
        {
            int[] rgi = new int[iLength];
            Array.Copy(iiToks, iOffset, rgi, 0, iLength);
            return rgi;
        }

        // create an integer array containing only the shorter part normalized to at the most ILM order elements
        protected int[] NormalizedClone(int[] iiToks, int iOffset, int iLength, out int iNormOffset, out int iNormLen)
        {
            NormalizeLength(iOffset, iLength, out iNormOffset, out iNormLen);
            int[] rgi = new int[iNormLen];
            Array.Copy(iiToks, iNormOffset, rgi, 0, iNormLen);

            return rgi;
        }

        #region Interface Implementation
        public string BeginBoundaryMarker
        {
            get { return m_lmWrapped.BeginBoundaryMarker; }
        }

        public int BeginBoundaryMarkerID
        {
            get { return m_lmWrapped.BeginBoundaryMarkerID; }
        }

        public string EndBoundaryMarker
        {
            get { return m_lmWrapped.EndBoundaryMarker; }
        }

        public int EndBoundaryMarkerID
        {
            get { return m_lmWrapped.EndBoundaryMarkerID; }
        }

        public int NGramOrder
        {
            get { return m_lmWrapped.NGramOrder; }
        }

        public double OOVPenalty
        {
            get { return m_lmWrapped.OOVPenalty; }
            set { m_lmWrapped.OOVPenalty = value; }
        }

        public bool IsTokenOOV(string s)
        {
            return m_lmWrapped.IsTokenOOV(s);
        }

        /// <summary>
        /// Converted from the log probability with Math.Exp.
        /// </summary>
        public double NGramProbability(ICollection<string> isToks)
        {
            return Math.Exp(NGramLogprob(isToks));
        }

        public double NGramProbability(int[] iiToks)
        {
            return Math.Exp(NGramLogprob(iiToks, 0, iiToks.Length));
        }

        public double NGramProbability(int[] iiToks, int iOffset, int iLength)
        {
            return Math.Exp(NGramLogprob(iiToks, iOffset, iLength));
        }

        public double NGramLogprob(ICollection<string> isToks)
        {

            int[] iiToks = new int[isToks.Count];
            int i = 0;
            foreach (string sToken in isToks)
            {
                iiToks[i++] = Vocab[sToken];
            }
            return NGramLogprob(iiToks, 0, iiToks.Length);
        }

        public double NGramLogprob(int[] iiToks)
        {
            return NGramLogprob(iiToks, 0, iiToks.Length);
        }
        #endregion

        /// <summary>
        /// Packs up to four token ids into 16-bit fields, with the first token in the lowest bits.
        /// Each id is stored plus one so that id 0 differs from an empty field. For example, [5, 7]
        /// gives 6 | 8 &lt;&lt; 16 = 524294. Keys stay distinct only while every id is below 65535.
        /// </summary>
        public static UInt64 GetHashCodeForIntArray4(int[] rgTokIds, int iOffset, int iLength)
        {
            if (iLength > 4)
            {
                throw new InvalidOperationException(
                    string.Format("PackedId method not supported for language model orders higher than 4. Ngram length:{0}",
                        rgTokIds.Length));
            }

            UInt64 value = (UInt64)rgTokIds[iOffset] + 1;
            switch (iLength)
            {
                case 4:
                    value |= (UInt64)(rgTokIds[iOffset + 1] + 1) << 16;
                    value |= (UInt64)(rgTokIds[iOffset + 2] + 1) << 32;
                    value |= (UInt64)(rgTokIds[iOffset + 3] + 1) << 48;
                    break;
                case 3:
                    value |= (UInt64)(rgTokIds[iOffset + 1] + 1) << 16;
                    value |= (UInt64)(rgTokIds[iOffset + 2] + 1) << 32;
                    break;
                case 2:
                    value |= (UInt64)(rgTokIds[iOffset + 1] + 1) << 16;
                    break;
                case 1:
                    break;
            }
            return value;
        }

        /// <summary>
        /// Slot values in m_ldLogprobs: negative infinity means never requested, positive infinity
        /// means queued for prefetch, LOOKUP_ERROR or NO_ACTIVE_SERVER_IN_POOL_ERROR means the
        /// lookup failed, and anything else is a cached log probability.
        /// </summary>
        public double NGramLogprob(int[] iiToks, int iOffset, int iLength)
        {
            // in synchronous mode, pending prefetches are looked up before answering
            if (!m_bAsyncBulk && m_PrefetchList.Count > 0)
            {
                // Pending prefetches are looked up on this thread so that their slots leave
                // positive infinity before the wait below.
                ProcessPrefetchList(m_PrefetchList, m_PrefetchList_CacheLocations);
            }
            int iNormOffset;
            int iNormLen;

            // Both paths give an unseen ngram a new slot set to negative infinity.
            int iNodeId = m_bUsePackedID ? GetPackedIdNodeID(iiToks, iOffset, iLength, out iNormOffset, out iNormLen) : GetNodeID(iiToks, iOffset, iLength, out iNormOffset, out iNormLen);

            double logProb;

            int PrefetchRetryCount = 0;
            int iRemainingPrefetchWait = TotalPrefetchMaxWait;

            // positive infinity marks an ngram that is still being prefetched
            while (double.PositiveInfinity == (logProb = m_ldLogprobs[iNodeId]))
            {
                // Each signalled PrefetchDone counts one finished batch, not necessarily the batch
                // holding this ngram.
                if (PrefetchRetryCount > 3) // as long as the infinity didnt change to a value, the prefetch hasnt completed, it means prefetch lost the ngram somewhere.
                {
                    throw new ModelException(string.Format("The language model cache data is not updated after 3 Prefetches are done. Check status of PrefetchThread({0}) for more info.", m_prefetchThread.ManagedThreadId), TranslationErrorCode.ModelServerCommunicationError);
                }

                // m_PrefetchDone is auto-reset and starts signalled. The first wait can therefore
                // return at once, and each signal releases only a single waiting thread.
                if (m_PrefetchDone.WaitOne(MAX_PREFETCH_WAIT_TIME, false))
                {
                    PrefetchRetryCount++;
                }
                else
                {
                    // Only unsignalled waits use up the budget. With the default of 10000 ms and
                    // 100 ms per wait, the timeout fires after 100 quiet waits.
                    iRemainingPrefetchWait -= MAX_PREFETCH_WAIT_TIME;
                    if (iRemainingPrefetchWait <= 0)
                    {
                        throw new TimeoutException(string.Format("NGramLookup Timeout after {0} PrefetchDone events. Prefetch ThreadId: {1}", PrefetchRetryCount, m_prefetchThread.ManagedThreadId));
                    }
                }
            }

            // model server communication errors are returned by the prefetch thread as marker values.
            if (logProb == LOOKUP_ERROR)
            {
                throw new InvalidDataException("LM Prefetch thread failed to get probs from ModelWrap");
            }

            if (logProb == NO_ACTIVE_SERVER_IN_POOL_ERROR)
            {
                throw new NoActiveServerInPoolException("LM Prefetch thread failed to get probs from ModelWrap");
            }

            // Counted before the slot is checked, so synchronous misses are counted too.
            ++m_iHitCount;
            // Positive infinity already ended the loop, so only negative infinity, an ngram never
            // queued, reaches here. It is looked up synchronously and counted in m_iNGrams.
            if (double.IsInfinity(logProb))
            {
                ++m_iNGrams;
                logProb = m_ldLogprobs[iNodeId] = m_lmWrapped.NGramLogprob(iiToks, iNormOffset, iNormLen);
            }
            return logProb;
        }

        /// <summary>
        /// Lookup of the longest known context suffix.
        /// If SimpleLongestContext is set, the answer does not go out to the 
        /// wrapped model; it is derived from the n-gram order instead.
        /// </summary>
        /// <returns>The number of known context tokens</returns>
        /// <param name="rgi">Rgi.</param>
        public int LongestKnownContextSuffix(int[] rgi)
        {
            // This overload forwards the whole array directly, so neither SimpleLongestContext nor
            // normalisation applies to it.
            return m_lmWrapped.LongestKnownContextSuffix(rgi, 0, rgi.Length);
        }
        public int LongestKnownContextSuffix(int[] rgi, int iStart, int iLen)
        {
            if (this.SimpleLongestContext)
            {
                // For example, order 3 and iLen 5 give 2 without asking the wrapped model.
                return Math.Min(this.NGramOrder - 1, iLen);
            }
            int iOldLen, iNewStart;

            this.NormalizeLength(iStart, iLen, out iNewStart, out iOldLen);
            return m_lmWrapped.LongestKnownContextSuffix(rgi, iNewStart, iOldLen);
        }

        // appends a value to the probability storage; when the list is full in async mode,
        // a larger copy is built under the lock and replaces the current list
        protected void ThreadSafeAdd2LogProbs(double logProb)
        {
            // In async mode the prefetch thread writes into this list under m_ldLogprobsLock, so
            // the list is never grown in place. A copy is filled and swapped in under the same
            // lock, so a write from that thread lands either before the copy and is carried over,
            // or in the new list.
            if (this.m_bAsyncBulk && (m_ldLogprobs.Count == m_ldLogprobs.Capacity))
            {
                // set up a new container with its capacity set to the current count
                List<double> newLogProbList = new List<double>(m_ldLogprobs.Count);

                bool lockTaken = false;
                try
                {
                    Monitor.Enter(m_ldLogprobsLock, ref lockTaken);

                    // copy the current values, then append the new one
                    newLogProbList.AddRange(m_ldLogprobs);
                    newLogProbList.Add(logProb);

                    m_ldLogprobs = newLogProbList;
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(m_ldLogprobsLock);
                }
            }
            else
            {
                m_ldLogprobs.Add(logProb);
            }
        }

        /// <summary>
        /// returns the node id for a specific ngram defined by the token ids in ac index range [iOffset..iOffset+iLength).
        /// The corresponding normalized offset followed by the adapted length of the token sequence is returned through
        /// iNormOffset and iNormLen.
        /// </summary>
        /// <returns>The node identifier.</returns>
        /// <param name="iiToks">Ii toks.</param>
        /// <param name="iOffset">I offset.</param>
        /// <param name="iLength">I length.</param>
        /// <param name="iNormOffset">I norm offset.</param>
        /// <param name="iNormLength">I norm length.</param>
        protected int GetNodeID(int[] iiToks, int iOffset, int iLength, out int iNormOffset, out int iNormLength)
        {
            NormalizeLength(iOffset, iLength, out iNormOffset, out iNormLength);
            int iNodeID = m_ht.Root;
            for (int i = iNormOffset; i < iNormOffset + iNormLength; i++)
            {
                iNodeID = m_ht.Add(iNodeID, iiToks[i]);
                // Every node on the path, prefixes included, gets a slot. New slots start at
                // negative infinity.
                while (m_ldLogprobs.Count <= iNodeID)
                {
                    ThreadSafeAdd2LogProbs(double.NegativeInfinity);
                }
            }

            return iNodeID;
        }

        /// <summary>
        /// converts the token sequence into hash trie node index. Returns the normalized token 
        /// sequence in a newly allocated array so it can be stored in the prefetch list.
        /// </summary>
        /// <returns>The node identifier.</returns>
        /// <param name="iiToks">Ii toks.</param>
        /// <param name="iOffset">I offset.</param>
        /// <param name="iLength">I length.</param>
        /// <param name="cloned">Cloned.</param>
        protected int GetNodeID(int[] iiToks, int iOffset, int iLength, out int[] cloned)
        {
            int iNormalizedOffset = 0;
            int iNormalizedLength = 0;
            int iNodeId = GetNodeID(iiToks, iOffset, iLength, out iNormalizedOffset, out iNormalizedLength);
            cloned = this.Clone(iiToks, iNormalizedOffset, iNormalizedLength);
            return iNodeId;
        }

        /// <summary>
        /// returns the storage index for a specific ngram defined by the token ids in ac index range [iOffset..iOffset+iLength),
        /// using the packed id dictionary instead of the hash trie.
        /// The corresponding normalized offset followed by the adapted length of the token sequence is returned through
        /// iNormOffset and iNormLen.
        /// </summary>
        /// <returns>The node identifier.</returns>
        /// <param name="iiToks">Ii toks.</param>
        /// <param name="iOffset">I offset.</param>
        /// <param name="iLength">I length.</param>
        /// <param name="iNormOffset">I norm offset.</param>
        /// <param name="iNormLength">I norm length.</param>
        protected int GetPackedIdNodeID(int[] iiToks, int iOffset, int iLength, out int iNormOffset, out int iNormLength)
        {
            NormalizeLength(iOffset, iLength, out iNormOffset, out iNormLength);

            int iNodeId;

            UInt64 hash = GetHashCodeForIntArray4(iiToks, iNormOffset, iNormLength);

            if (!m_NGramCache.TryGetValue(hash, out iNodeId))
            {
                ThreadSafeAdd2LogProbs(double.NegativeInfinity);
                // The new slot is appended, so its index is the last one.
                iNodeId = m_ldLogprobs.Count - 1;
                m_NGramCache[hash] = iNodeId;
            }

            return iNodeId;
        }

        /// <summary>
        /// converts the token sequence into a packed id storage index. Returns the normalized token 
        /// sequence in a newly allocated array so it can be stored in the prefetch list.
        /// </summary>
        /// <returns>The node identifier.</returns>
        /// <param name="iiToks">Ii toks.</param>
        /// <param name="iOffset">I offset.</param>
        /// <param name="iLength">I length.</param>
        /// <param name="cloned">Cloned.</param>
        protected int GetPackedIdNodeID(int[] iiToks, int iOffset, int iLength, out int[] cloned)
        {
            int iNormalizedOffset = 0;
            int iNormalizedLength = 0;
            int iNodeId = GetPackedIdNodeID(iiToks, iOffset, iLength, out iNormalizedOffset, out iNormalizedLength);
            cloned = this.Clone(iiToks, iNormalizedOffset, iNormalizedLength);
            return iNodeId;
        }

        #region Bulk Interface
        // this function looks up N-gram probabilities in bulk, querying the wrapped LM only for
        // the ngrams that are not cached yet
        public void bulkLoad(ICollection<int[]> ngramList, out double[] probs)
        {
            // Slots are written here without the storage lock, so this works only in sync mode.
            if (this.AsyncBulkMode)
            {
                throw new InvalidOperationException("BulkLoad not supported in async mode. Use Prefetch instead.");
            }

            probs = new double[ngramList.Count];

            int[] rgiCacheLocToProbsPosition = new int[ngramList.Count];

            // for creating a new temporary ngramList 
            List<int[]> lstToks = new List<int[]>();
            List<int> lstToksCacheLocations = new List<int>();

            // ngrams not yet in the cache are marked with +infinity and collected for a single lookup
            int iDenominator = 0;
            int[] iiClonedToks;
            foreach (int[] iiToks in ngramList)
            {
                int iNodeId;

                // guard against NULL arrays
                if (iiToks == null || iiToks.Length == 0)
                {
                    // Null or empty ngrams are marked -1 here and get 0 in the result.
                    rgiCacheLocToProbsPosition[iDenominator++] = -1;
                    continue;
                }
                iNodeId = this.GetNodeID(iiToks, 0, iiToks.Length, out iiClonedToks);

                // latch the correct position for this node id
                rgiCacheLocToProbsPosition[iDenominator++] = iNodeId;
                // An ngram repeated within the same call is already positive infinity at its
                // second occurrence. It is queued once, and both positions read the same slot.
                if (double.NegativeInfinity == m_ldLogprobs[iNodeId])
                {
                    m_ldLogprobs[iNodeId] = double.PositiveInfinity;

                    lstToksCacheLocations.Add(iNodeId);
                    lstToks.Add(iiClonedToks);
                }
            }

            // the sub-queries present in lstToks require a lookup:
            double[] rgLookupQueryValues;

            if (lstToks.Count > 0)
            {
                int i;

                // The results are taken to be in the same order as lstToks.
                m_lmWrapped.bulkLoad(lstToks, out rgLookupQueryValues);
                // store the looked up values at their cache locations
                for (i = 0; i < rgLookupQueryValues.Length; i++)
                {
                    m_ldLogprobs[lstToksCacheLocations[i]] = rgLookupQueryValues[i];
                }
            }
            {
                // return in the user-visible format
                int j;
                int iCorrectIndex;

                for (j = 0; j < probs.Length; j++)
                {
                    // empty ngrams get 0
                    if (-1 == (iCorrectIndex = rgiCacheLocToProbsPosition[j]))
                    {
                        probs[j] = 0;
                        continue;
                    }
                    probs[j] = m_ldLogprobs[iCorrectIndex];
                }
            }
        }

        public void bulkLoad(ICollection<string[]> ngramList, out double[] probs)
        {
            if (this.AsyncBulkMode)
            {
                throw new InvalidOperationException("BulkLoad not supported in async mode. Use Prefetch instead.");
            }

            List<int[]> lstCoded = new List<int[]>();
            foreach (string[] rgs in ngramList)
            {
                int[] rgi = new int[rgs.Length];
                for (int i = 0; i < rgs.Length; i++)
                {
                    rgi[i] = Vocab.Encode(rgs[i]);
                }
                lstCoded.Add(rgi);
            }
            bulkLoad(lstCoded, out probs);
        }

        public bool canBulk
        {
            get { return m_lmWrapped.canBulk; }
        }
        #endregion

        public void FlushCache()
        {
            bool locktaken = false;
            try
            {
                Monitor.Enter(m_ldLogprobsLock, ref locktaken);
                // The generation is bumped under the storage lock so that an in-flight batch
                // discards its results instead of writing into the cleared list.
                ++m_iCacheGeneration;
                m_ldLogprobs.Clear();
            }
            finally
            {
                if (locktaken)
                {
                    Monitor.Exit(m_ldLogprobsLock);
                }
            }

            if (this.m_PrefetchList.Count > 0 && this.m_PrefetchList_alt.Count > 0)
            {
                String nlog = string.Format("Draining both: ({0}, {1}) ngrams", this.m_PrefetchList.Count, this.m_PrefetchList_alt.Count);
                Logger.WriteLine(nlog, true);
            }

            // Waits for a running batch to finish, up to the server RPC timeout plus one prefetch
            // wait.
            bool bBulkLoadEnded = m_BulkLoadEndEvent.WaitOne(ModelWrapLM.ModelServerRPCTimeout + MAX_PREFETCH_WAIT_TIME, false);

            locktaken = false;
            try
            {
                Monitor.Enter(m_PrefetchListLock, ref locktaken);
                // Only pending entries are dropped here. The alt lists are cleared by the prefetch
                // thread itself when its batch ends.
                m_PrefetchList.Clear();
                m_PrefetchList_CacheLocations.Clear();
                m_PrefetchListNotTooBig.Set();  // will not be blocking now
            }
            finally
            {
                if (locktaken)
                {
                    Monitor.Exit(m_PrefetchListLock);
                }
            }

            m_iHitCount = m_iNGrams = 0;
            // With the generations equal again, lookups queued from now on are processed.
            this.m_iPrefetchGeneration = this.m_iCacheGeneration;

            // The timeout is raised only after the pending lists are cleared and the generations
            // match, so the cache can still be used afterwards.
            if (!bBulkLoadEnded)
            {
                String msg = "Timeout while waiting for m_BulkLoadEndEvent event to be set by the prefetch thread.";
                Logger.WriteLine(msg);
                throw new TimeoutException(msg);
            }

            // Only the index for the current mode is cleared.
            if (m_bUsePackedID)
            {
                m_NGramCache.Clear();
            }
            else
            {
                m_ht.Clear();
            }

        }

        public IVocab Vocab
        {
            get { return m_lmWrapped.Vocab; }
        }

        /// <summary>
        /// This is for debugging, so you can identify this instance when you're
        /// running one and debugging another
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            System.Text.StringBuilder sbRes = new System.Text.StringBuilder();

            sbRes.AppendLine(string.Format("LanguageModelCache({0}) with : ", this.GetHashCode()));

            if (m_bUsePackedID)
            {
                sbRes.AppendLine(string.Format("PackedID Dictionary size: {0}", m_NGramCache.Count));
            }
            else
            {
                sbRes.AppendLine(m_ht.ToString());
            }

            sbRes.AppendLine(string.Format("LogProbs array with count:{0:0,0} capacity:{1:0,0}",
                                m_ldLogprobs.Count, m_ldLogprobs.Capacity));
            sbRes.AppendLine(string.Format("m_PrefetchList with count:{0:0,0} capacity:{1:0,0}",
                                m_PrefetchList.Count, m_PrefetchList.Capacity));
            sbRes.AppendLine(string.Format("m_PrefetchList_CacheLocations with count:{0:0,0}  capacity:{1:0,0}",
                                m_PrefetchList_CacheLocations.Count, m_PrefetchList_CacheLocations.Capacity));
            sbRes.AppendLine(string.Format("m_PrefetchList_alt with count:{0:0,0}  capacity:{1:0,0}",
                                m_PrefetchList_alt.Count, m_PrefetchList_alt.Capacity));
            sbRes.AppendLine(string.Format("m_PrefetchList_alt_CacheLocations with count:{0:0,0}  capacity:{1:0,0}",
                                m_PrefetchList_alt_CacheLocations.Count, m_PrefetchList_alt_CacheLocations.Capacity));

            return sbRes.ToString();
        }

        public bool SimpleLongestContext { get; set; }

        public string DebugString
        {
            get { return m_lmWrapped == null ? String.Empty : m_lmWrapped.DebugString; }
            set { if (m_lmWrapped != null) m_lmWrapped.DebugString = value; }
        }

        public int TotalPrefetchMaxWait
        {
            get
            {
                return this.m_TotalPrefetchMaxWait;
            }
            set
            {
                this.m_TotalPrefetchMaxWait = value;
            }
        }

        public bool PrefetchNgram(int[] isToks)
        {
            return PrefetchNgram(isToks, 0, isToks.Length);
        }

        public bool PrefetchNgram(int[] isToks, int iOffset, int iLength)
        {
            int[] rgiClonedToks;

            // get the storage position for the normalized ngram
            int iNodeId = this.UsePackedID ? GetPackedIdNodeID(isToks, iOffset, iLength, out rgiClonedToks) : GetNodeID(isToks, iOffset, iLength, out rgiClonedToks);

            // nothing to do if prefetched score already exists.
            if (m_ldLogprobs[iNodeId] == double.NegativeInfinity)
            {
                // Marked pending before it is queued, so a querying thread that reaches it waits
                // for the prefetch instead of looking it up itself.
                m_ldLogprobs[iNodeId] = double.PositiveInfinity;
            }
            else
            {
                return true;
            }

            // wait until the prefetch list has room again
            if (this.m_PrefetchListNotTooBig.WaitOne(this.TotalPrefetchMaxWait, false))
            {
                lock (this.m_PrefetchListLock)
                {
                    // The prefetch thread drains the whole list, so it only needs waking when the
                    // list goes from empty to non-empty.
                    var prevListIsEmpty = (this.m_PrefetchList.Count == 0); 
                    this.m_PrefetchList.Add(rgiClonedToks);
                    this.m_PrefetchList_CacheLocations.Add(iNodeId);
                    // Only async mode bounds the list. In sync mode it grows until the next
                    // NGramLogprob processes it.
                    if (this.m_PrefetchList.Count >= MAX_PREFETCH_LIST_SIZE && m_bAsyncBulk)
                    {
                        this.m_PrefetchListNotTooBig.Reset();
                    }
                    if (prevListIsEmpty)
                    {
                        this.m_PrefetchListBecameNoneEmpty.Set();
                    }
                    return true;
                }
            }

            // Reached only when the wait times out; otherwise the method returns true.
            throw new TimeoutException(string.Format("Prefetch list still full after {0} ms", this.TotalPrefetchMaxWait));
        }

        protected void PrefetchThread()
        {
            try
            {
                while (true)
                {
                    // These unlocked count checks are only hints; the swap below is done under the
                    // lock.
                    if (0 == m_PrefetchList.Count)
                    {
                        this.m_PrefetchListBecameNoneEmpty.WaitOne(MAX_PREFETCH_WAIT_TIME, false);
                    }

                    // stop when shutting down
                    if (this.m_bShutDown)
                    {
                        break;
                    }

                    // spare the lock if we have nothing to do anyway
                    if (0 == this.m_PrefetchList.Count)
                    {
                        continue;
                    }
                    // swap both of the m_PrefetchList pointers
                    List<int[]> swapList;
                    List<int> swapLocations;
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(this.m_PrefetchListLock, ref lockTaken);
                        swapList = m_PrefetchList;
                        m_PrefetchList = m_PrefetchList_alt;
                        swapLocations = m_PrefetchList_CacheLocations;
                        m_PrefetchList_CacheLocations = m_PrefetchList_alt_CacheLocations;
                        // ProcessPrefetchList clears the alt lists in its finally, so they must be
                        // empty here.
                        if (m_PrefetchList.Count != 0)
                        {
                            throw new Exception("Expected alt m_PrefetchList to be empty at this point");
                        }
                        // The new active list is empty, so producers blocked on the size limit can
                        // continue.
                        m_PrefetchListNotTooBig.Set();
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(this.m_PrefetchListLock);
                    }

                    m_PrefetchList_alt = swapList;
                    m_PrefetchList_alt_CacheLocations = swapLocations;
                    if (0 != m_PrefetchList_alt.Count)
                    {
                        ProcessPrefetchList(this.m_PrefetchList_alt, this.m_PrefetchList_alt_CacheLocations);
                        // Wakes one thread waiting in NGramLogprob, which then rechecks its own
                        // slot.
                        this.m_PrefetchDone.Set();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine("LM prefetch thread unhandled exception: {0}", e.ToString());
                throw;
            }
        }

        protected void ProcessPrefetchList(List<int[]> prefetchList, List<int> prefetchLocations)
        {
            // query the wrapped LM for all the items at once

            double[] logProbs = null;
            bool haveError = false;
            double lookupError = LOOKUP_ERROR;
            try
            {
                try
                {
                    // A flush since this batch was queued leaves the two generations unequal, and
                    // the batch is then dropped without querying.
                    if (m_iPrefetchGeneration != m_iCacheGeneration)
                    {
                        Logger.WriteLine(string.Format("Skip querying {0} ngrams", prefetchList.Count), true);
                    }
                    else
                    {
                        // Kept unsignalled while the lookup runs, so FlushCache waits for it
                        // before clearing the pending lists.
                        m_BulkLoadEndEvent.Reset();
                        m_lmWrapped.ContextId = this.ContextId;
                        try
                        {
                            // Without bulk support the batch is looked up one ngram at a time.
                            if (this.canBulk)
                            {
                                this.m_lmWrapped.bulkLoad(prefetchList, out logProbs);
                            }
                            else
                            {
                                logProbs = new double[prefetchList.Count];
                                for (int i = 0; i < logProbs.Length; ++i)
                                {
                                    logProbs[i] = this.m_lmWrapped.NGramLogprob(prefetchList[i]);
                                }
                            }
                        }
                        catch (ModelException smce)
                        {
                            Logger.WriteLine("ScoreNgramBulk Exception: ErrorCode={0:X}, {1} ngrams, {2}", smce.ErrorCode, prefetchList.Count, smce);
                            haveError = true;
                            lookupError = LOOKUP_ERROR;
                        }
                        catch (NoActiveServerInPoolException naspe)
                        {
                            Logger.WriteLine("LM lookup failed for {0} ngrams with exception {1}", prefetchList.Count, naspe.ToString());
                            haveError = true;
                            lookupError = NO_ACTIVE_SERVER_IN_POOL_ERROR;
                        }
                        catch (Exception e)
                        {
                            Logger.WriteLine("LM lookup failed for {0} ngrams with exception {1}", prefetchList.Count, e.ToString());
                            haveError = true;
                            lookupError = LOOKUP_ERROR;
                        }

                        bool lockTaken = false;
                        try
                        {
                            Monitor.Enter(m_ldLogprobsLock, ref lockTaken);

                            // Checked again under the lock because FlushCache may have cleared the
                            // storage while the lookup ran. The stored locations would then no
                            // longer match the list.
                            if (m_iPrefetchGeneration != m_iCacheGeneration)
                            {
                                String ignoreInfo = string.Format("{0} ngrams retrieved for an older generation. Will be discarded.", prefetchList.Count);
                                Logger.WriteLine(ignoreInfo, true);
                            }
                            else if (haveError || logProbs == null)
                            {
                                // make sure all pending request are marked with the error value if
                                // there was an error contacting the model server
                                if (m_ldLogprobs.Count > 0)
                                {
                                    for (int i = 0; i < prefetchList.Count; i++)
                                    {
                                        m_ldLogprobs[prefetchLocations[i]] = lookupError;
                                    }
                                }
                            }
                            else
                            {
                                // put the retrieved values in the right position into the lists
                                for (int i = 0; i < logProbs.Length; ++i)
                                {
                                    // Infinity would be read back as pending or unknown, and the
                                    // pool marker as a server error. Either value from the wrapped
                                    // model therefore fails the batch.
                                    if (!double.IsInfinity(logProbs[i]) && logProbs[i] != NO_ACTIVE_SERVER_IN_POOL_ERROR)
                                    {
                                        m_ldLogprobs[prefetchLocations[i]] = logProbs[i];
                                    }
                                    else
                                    {
                                        throw new InvalidDataException(string.Format("Invalid value '{0}' for LM probablity at index '{1}'",
                                                            logProbs[i], i));
                                    }
                                }
                            }
                        }
                        finally
                        {
                            if (lockTaken) Monitor.Exit(m_ldLogprobsLock);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteLine("{0}={1}={2} ngrams queried, should be <= {3} storage capacity", logProbs == null ? "null" : logProbs.Length.ToString(), prefetchList.Count, prefetchLocations.Count, m_ldLogprobs.Count);
                    throw e;
                }
            }
            finally
            {
                // Clearing here keeps the alt lists empty, which PrefetchThread checks after its
                // next swap.
                prefetchList.Clear();
                prefetchLocations.Clear();

                // signal the end of the bulk load unless more lookups are pending
                if (m_bShutDown || m_PrefetchList.Count == 0)
                    m_BulkLoadEndEvent.Set();
            }
        }

        // for debugging performance: count multiple instances of LMCache
        protected static int s_iNextCacheId = 1;
    }
}
