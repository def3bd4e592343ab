/*
 * Turns each TransOp (a source span Left..Right rewritten as TargetPhrase) into sparse features,
 * and scores or trains them against a weight vector. A constructor picks the weight-vector kind
 * and window sizes. Init then resolves the marker symbols and label tables, and can load a
 * frequency-annotated character trie. GetIntFeatures builds Feature objects from several groups:
 * source-to-target pairs, labelled source context n-grams, alternate source sequences, target
 * n-grams and trie fall-off thresholds. GetFeatures maps them to integer ids through the shared
 * FeatVoc. That vocabulary stays locked after construction, except while FixFeatures or Update
 * register features. PrepForSentence enables the per-sentence context caches, and Clear drops
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Common.Utils;
using Common.IO;
using Common.PerceptronUtil;
using Common.Text;
using System.Collections;
using Common.Collections;

namespace Common.Morph
{
    public class FeatureHandler : IFeatureHandler
    {
        /// <summary>
        /// Update drops any gold-minus-response difference whose absolute value is at or below this
        /// bound.
        /// </summary>
        private const double m_tolerance = 0.000001;

        //counter of source contexts; only contexts seen more than once produce features
        private Common.Collections.Counter<Common.PerceptronUtil.Feature> m_ContextCounter = null;
        private int m_iTgtGramSize;
        private int m_iSrcContextWindow;
        private int m_iNumUpdates;
        public int SrcContextSize
        {
            get { return m_iSrcContextWindow; }
        }
        /// <summary>
        /// Symbol ids for labels "[{n}g@{offset}]", indexed by gram length minus one and start slot
        /// in the context window. Offsets skip 0, so with window 2 slots 0..3 carry offsets -2, -1,
        /// 1, 2.
        /// </summary>
        private int[,] m_aasiSrcCon;
        private int[] m_asiTgtGram;
        private int[] m_asiTgtGramPhrase;
        /// <summary>
        /// Upper bound on source context n-gram length; Init lowers it to twice the context window.
        /// </summary>
        private int m_iSrcGramSize = 60;
        /// <summary>
        /// Parallel to m_aiTrieThreshs: the symbol id of "[TrieFall_{t}]" for each threshold t. The
        /// first threshold is also the minimum frequency an entry needs to be loaded into the trie.
        /// </summary>
        private int[] m_asiTrieThreshCodes;
        private int[] m_aiTrieThreshs = new int[] { 2, 20, 200, 2000 };
        private bool m_bUseStandardNgram = true;

        private bool m_bBackOff;
        private bool m_bUseK2RFeats;
        private bool m_bBackOffFromWordTag = false;
        private bool m_bIncludeOpCounts = true;
        private bool m_bFixFeatures = false;

        /// <summary>
        /// When set, Mask replaces every source symbol not in this set with the vocabulary's Unk
        /// symbol.
        /// </summary>
        private HashSet<int> m_SetiLexMask = null;

        private IVocab m_vocab;
        private FeatVoc m_featVoc;
        private IWeightVector m_weights;

        private List<string> m_lsDicts;
        private string m_sDict;
        /// <summary>
        /// Trie over dictionary words as symbol sequences ending in EOW. Node -1 is the root used
        /// while building, and -2 marks a walk that has left the trie.
        /// </summary>
        private HashTrie m_ht_dict2;
        /// <summary>
        /// Sum of the frequencies of all loaded entries; it serves as the parent count when a walk
        /// starts at the root.
        /// </summary>
        private double m_iMaxCnt;
        /// <summary>
        /// Per trie node, the largest frequency of any entry passing through it, capped at
        /// Int16.MaxValue - 1 so it fits a short.
        /// </summary>
        private List<short> m_liCountAtIndex;

        //...........symbols............
        private int m_siCopyOp;
        private int m_siOpCnt;
        private int m_siTgtWdCnt;
        private int m_si0g;
        private int m_siArrow;
        private int m_siSep;

        public int BeginOfSentence
        { get { return m_siBOS; } }
        public int EndOfSentence
        { get { return m_siEOS; } }

        private int m_siBOS;
        private int m_siEOS;
        private int m_siEOW;
        private int m_siBlank;
        private int m_siBlankFeat;
        private int m_siLengthener;
        private int m_siLengthenerBigram;

        private int m_siWordUni;
        /// <summary>
        /// Feature lists per (left, right) span for the current sentence. Only the
        /// alternate-sequence caches are filled, and this table supplies their dimensions.
        /// </summary>
        private List<Feature>[,] m_srcContextCache = null;
        /// <summary>
        /// One span cache per alternate source sequence. No comparer is supplied, so lookups use
        /// the key objects' own equality.
        /// </summary>
        private Dictionary<IList<int>, List<Feature>[,]> m_altContextCaches = null;

        /// <summary>
        /// Loads a saved model. Its first line is "window tgtGram backOff [dict [t1,t2,...]]", and
        /// each later line is "feature&lt;TAB&gt;weight", as written by Save. Features are encoded
        /// and weighted before Init runs, and the feature vocabulary is locked last.
        /// </summary>
        public FeatureHandler(String sLoadFile, IVocab v)
        {
            m_vocab = v;
            List<String> a_lsLine = new List<String>();
            foreach (String sLine in FileEnum.GetLines(sLoadFile))
            {
                a_lsLine.Add(sLine);
            }

            // Fewer than three header fields cannot give the window, gram size and back-off flag,
            // so loading stops with an exception.
            String[] sParts = a_lsLine[0].Split(' ');
            if (sParts.Length < 3)
                throw new Exception("Error reading fhandler file");

            m_iSrcContextWindow = int.Parse(sParts[0]);
            m_iTgtGramSize = int.Parse(sParts[1]);
            m_bBackOff = bool.Parse(sParts[2]);
            if (sParts.Length >= 4)
                m_sDict = sParts[3];
            if (sParts.Length >= 5)
            {
                string[] threshs = sParts[4].Split(',');
                List<int> l = new List<int>();
                foreach (var r in threshs)
                {
                    l.Add(int.Parse(r));
                }
                m_aiTrieThreshs = l.ToArray();
            }

            // The count includes the header line, so the static weight vector has one slot more
            // than the number of features.
            int iNumFeats = a_lsLine.Count;
            m_featVoc = new FeatVoc();
            m_weights = new StaticWeightVector(iNumFeats); ;
            // Starts at 1 to skip the header line.
            for (int i = 1; i < a_lsLine.Count; ++i)
            {
                String[] sParts2 = a_lsLine[i].Split('\t');

                Feature f = new Feature(sParts2[0], v);
                int iEnc = m_featVoc.Encode(f);
                m_weights.AddWeightedFeat(iEnc, double.Parse(sParts2[1]));
            }
            Init();

            m_featVoc.Lock();
        }

        /// <summary>
        /// Training constructor with a growable weight vector. A null threshold array keeps the
        /// default {2, 20, 200, 2000}.
        /// </summary>
        public FeatureHandler(int iSrcContext, int iTargetGramSize, bool bBackOff, String sDict, int[] riTrieThreshs, IVocab voc)
        {
            m_iSrcContextWindow = iSrcContext;
            m_iTgtGramSize = iTargetGramSize;
            m_bBackOff = bBackOff;
            m_vocab = voc;
            m_sDict = sDict;

            if (riTrieThreshs != null)
            {
                m_aiTrieThreshs = riTrieThreshs;
            }

            m_featVoc = new FeatVoc();
            m_weights = new DynamicWeightVector();

            Init();
            m_featVoc.Lock();
        }

        /// <summary>
        /// Pegasos-trained variant. The dictionary name "null" makes Init skip trie loading.
        /// </summary>
        public FeatureHandler(int iSrcContext, int iTargetGramSize, bool bBackOff, double dLambda, IVocab voc)
        {
            m_iSrcContextWindow = iSrcContext;
            m_iTgtGramSize = iTargetGramSize;
            m_bBackOff = bBackOff;
            m_vocab = voc;

            m_sDict = "null";

            m_featVoc = new FeatVoc();
            m_weights = new PegasosWeightVector(dLambda, m_featVoc);

            Init();
            m_featVoc.Lock();
        }

        public FeatureHandler(int iSrcContext, int iTargetGramSize, bool bBackOff, String sDict, IVocab voc) :
            this(iSrcContext, iTargetGramSize, bBackOff, sDict, null, voc)
        {
        }

        /// <summary>
        /// Copy used by GetAverageFH. The symbol vocabulary, feature vocabulary and weights are
        /// rebuilt through their copy constructors. The trie and node counts are shared by
        /// reference, so Init finds m_ht_dict2 set and does not reload the dictionary.
        /// </summary>
        public FeatureHandler(FeatureHandler fh)
        {
            m_iSrcContextWindow = fh.m_iSrcContextWindow;
            m_iTgtGramSize = fh.m_iTgtGramSize;
            m_bBackOff = fh.m_bBackOff;
            m_lsDicts = fh.m_lsDicts;
            m_vocab = new Vocab(fh.m_vocab as Vocab);
            m_ht_dict2 = fh.m_ht_dict2;
            m_sDict = fh.m_sDict;
            m_iMaxCnt = fh.m_iMaxCnt;
            m_liCountAtIndex = fh.m_liCountAtIndex;
            m_featVoc = new FeatVoc(fh.m_featVoc);
            m_weights = new StaticWeightVector(fh.m_weights);

            //copy over constats that have been tweaked from default
            m_aiTrieThreshs = fh.m_aiTrieThreshs;
            m_bUseStandardNgram = fh.m_bUseStandardNgram;
            m_bUseK2RFeats = fh.m_bUseK2RFeats;
            m_bBackOffFromWordTag = fh.m_bBackOffFromWordTag;
            m_bIncludeOpCounts = fh.m_bIncludeOpCounts;
            m_SetiLexMask = fh.m_SetiLexMask;
            m_bBackOff = fh.m_bBackOff;
            m_bFixFeatures = fh.m_bFixFeatures;

            Init();
            m_featVoc.Lock();
        }

        /// <summary>
        /// Must run after the window sizes, vocabulary, thresholds and dictionary name are set,
        /// because every table built here depends on them.
        /// </summary>
        private void Init()
        {
            // For example, a window of 3 gives at most 6-gram source contexts, which is the full
            // six-symbol window.
            m_iSrcGramSize = Math.Min(m_iSrcGramSize, 2 * m_iSrcContextWindow);
            m_siCopyOp = m_vocab["CopyOp"];
            m_siOpCnt = m_vocab["[OpCnt]"];
            m_siTgtWdCnt = m_vocab["[TgtWdCnt]"];
            m_si0g = m_vocab["[0g]"];
            m_siArrow = m_vocab["==>"];
            m_siSep = m_vocab["|||"];

            m_siBOS = m_vocab["%BOS%"];
            m_siEOS = m_vocab["%EOS%"];
            m_siEOW = m_vocab["%EOW%"];
            m_siBlank = m_vocab["_"];
            m_siBlankFeat = m_vocab["[_]"];
            m_siWordUni = m_vocab["[WordUni]"];

            m_siLengthener = m_vocab["ー"];
            m_siLengthenerBigram = m_vocab["[L]"];
            //Source context symbols
            m_aasiSrcCon = new int[m_iSrcGramSize, 2 * m_iSrcContextWindow];
            for (int i = 0; i < m_iSrcGramSize; i++)
            {
                // For gram length i+1, only start slots with j + i < 2 * window fit in the window,
                // so the remaining cells stay zero.
                for (int j = 0; j < 2 * m_iSrcContextWindow - i; j++)
                {
                    StringBuilder sbBuild = new StringBuilder();
                    // Slot j becomes an offset relative to the span with 0 skipped. With window 2,
                    // slot 2 gets label 1, so the slot right after the span reads "[1g@1]".
                    int label = j - m_iSrcContextWindow;
                    if (label >= 0)
                        label++;
                    sbBuild.Append('[');
                    sbBuild.Append(i + 1);
                    sbBuild.Append('g');
                    sbBuild.Append('@');
                    sbBuild.Append(label);
                    sbBuild.Append(']');
                    m_aasiSrcCon[i, j] = m_vocab[sbBuild.ToString()];
                }
            }

            // Target n-gram labels "[T1]" .. "[T{n+1}]", plus the phrase-level "[T{k}p]" variants,
            // where n is TgtGramSize.
            m_asiTgtGram = new int[TgtGramSize + 1];
            m_asiTgtGramPhrase = new int[TgtGramSize + 1];
            
            for (int i = 0; i < TgtGramSize + 1; i++)
            {
                m_asiTgtGramPhrase[i] = m_vocab[String.Format("[T{0}p]", i + 1)];
                m_asiTgtGram[i] = m_vocab[String.Format("[T{0}]", i + 1)];
            }

            //Minimum count threshold feature encodings
            m_asiTrieThreshCodes = new int[m_aiTrieThreshs.Length];
            for (int i = 0; i < m_aiTrieThreshs.Length; i++)
            {
                m_asiTrieThreshCodes[i] = m_vocab[String.Format("[TrieFall_{0}]", m_aiTrieThreshs[i])];
            }

            //load dictionary -- should be done somewhere else
            if (m_ht_dict2 == null && m_sDict != "null")
            {
                m_ht_dict2 = new HashTrie();
                m_liCountAtIndex = new List<short>();
                int iCnt = 0;
                using (new Timer("Loading trie"))
                {
                    foreach (String sLine in FileEnum.GetLines(m_sDict))
                    {
                        String[] sParts = sLine.Split(' ');
                        String sStr = sParts[0];
                        Int32 iFreq = Int32.Parse(sParts[1]);
                        if (iFreq >= m_aiTrieThreshs[0])
                        {
                            int[] aiStr = new int[sStr.Length + 1];
                            int j = 0;
                            foreach (char c in sStr.ToCharArray())
                                aiStr[j++] = m_vocab.Encode(c.ToString());
                            aiStr[j++] = m_siEOW;
                            int iParent = -1;
                            m_iMaxCnt += iFreq;
                            foreach (int i in aiStr)
                            {
                                iParent = m_ht_dict2.Add(iParent, i);
                                // Pads the count list with zeros until the node index returned by
                                // Add is addressable.
                                while (m_liCountAtIndex.Count <= iParent)
                                {
                                    m_liCountAtIndex.Add(0);
                                }
                                m_liCountAtIndex[iParent] = (short)Math.Min(Math.Max(m_liCountAtIndex[iParent], iFreq), Int16.MaxValue - 1);
                            }
                            iCnt++;
                        }
                    }
                    Logger.WriteLine("Loaded {0} shorts", m_liCountAtIndex.Count);
                }
            }
        }

        public void InitFromFile(String sStart)
        {
            throw new NotImplementedException("Init from file not currently being maintained");
        }

        /// <summary>
        /// Same features as GetIntFeatures, with each Feature replaced by its id from the feature
        /// vocabulary; values are unchanged.
        /// </summary>
        public IEnumerable<Pair<int, double>> GetFeatures(TransOp tOp)
        {
            IntFeatureList i = GetIntFeatures(tOp);
            foreach (Pair<Feature, double> p in i.FeatVals())
            {
                yield return new Common.Collections.Pair<int, double>(m_featVoc[p.First], p.Second);
            }
        }
        /// <summary>
        /// Source-side features come first, then target n-grams, then trie fall-off features. If
        /// the source sentence has a nonzero Tag, every feature is finally re-keyed with that tag.
        /// </summary>
        private IntFeatureList GetIntFeatures(TransOp tOp)
        {
            IntFeatureList l = new IntFeatureList();

            // Source-side features are built only for ops that are not end-of-sentence and do not
            // skip the source.
            if (!tOp.IsEOS() && !tOp.SkipSource)
            {
                if (IncludeOpCounts)
                {

                    l.Add(new Feature(m_siOpCnt));
                    // The target word count feature carries the phrase length as its value rather
                    // than a plain indicator.
                    l.Add(new Feature(m_siTgtWdCnt), tOp.TargetPhrase.Count);
                }
                // Base features: the masked source span "==>" target, plus CopyOp for copy ops
                // under back-off. Each base feature is emitted once alone under "[0g]" and once
                // joined with each source context through "|||".
                List<Feature> bf = new List<Feature>();

                //S->T symbols
                bf.Add(SrcToTgt(tOp));

                //is a copy op?
                if (IsBackOff() && tOp.IsCopy())
                    bf.Add(new Feature(m_siCopyOp));

                foreach (Feature b in bf)
                {
                    Feature f = new Feature(m_si0g);
                    f.Append(b);
                    l.Add(f);
                }

                //C -> T pairs
                foreach (Feature d in SrcContextPrefs(tOp))
                {
                    int iCount = 0;


                    if (m_ContextCounter != null)
                    {
                        m_ContextCounter.TryGetValue(d, out iCount);
                    }

                    // Without CountContexts every context is used. After it, the counter keeps
                    // only contexts seen at least twice in training, so a count above 1 means the
                    // context survived pruning.
                    if (m_ContextCounter == null || iCount > 1)
                    {
                        foreach (Feature b in bf)
                        {
                            Feature f = new Feature();
                            f.Append(d);
                            f.Append(m_siSep);
                            f.Append(b);
                            l.Add(f);
                        }
                    }
                }

                // For each alternate source sequence, features are tagged "_A{n}", where n is its
                // position in AltSeqs. The source span is read from that sequence over
                // Left..Right. These context features come from the alternate sequence's own
                // cached contexts and are not filtered by the context counter.
                int iAltID = 0;
                foreach (IList<int> sAlt in tOp.SourceSent.AltSeqs)
                {
                    //Alt ID Feature
                    Feature fIDFtr = new Feature(String.Format("_A{0}", iAltID), m_vocab);

                    //Source Alt and Target symbols
                    Feature fSrcAlt = new Feature();
                    for (int i = tOp.Left; i <= tOp.Right; i++)
                    {
                        fSrcAlt.Append(sAlt[i]);
                    }

                    fSrcAlt.Append(m_siArrow);
                    fSrcAlt.Append(tOp.TargetPhrase);
                    Feature fIDFeature = new Feature(m_si0g);
                    fIDFeature.Append(fIDFtr);
                    fIDFeature.Append(fSrcAlt);
                    l.Add(fIDFeature);

                    //reuse as much of the SrcCon feats as possible because
                    //of the awesomeness of caching
                    foreach (Feature fCtxt in SrcContextPrefs(tOp, sAlt))
                    {
                        //copy of cached feature.
                        Feature fCont = new Feature();
                        fCont.Append(fCtxt);
                        fCont.Append(fIDFtr);
                        fCont.Append(m_siSep);
                        fCont.Append(fSrcAlt);

                        l.Add(fCont);
                    }

                    iAltID++;

                }
            }

            int iTgtGramSize = TgtGramSize;

            // Target-side features need a non-empty target phrase and a target context.
            if (tOp.TargetPhrase.Count > 0 && tOp.Context != null)
            {
                if (UseStandardNGram)
                {
                    // cg is a sliding window: the last TgtGramSize context symbols, then the
                    // current target symbol in the final slot. The context must hold at least
                    // TgtGramSize symbols, or the index into ctxt goes negative.
                    int iContextCount = tOp.Context.Count;
                    int cglen = m_iTgtGramSize + 1;
                    if (cglen > 0)
                    {
                        var cg = new int[cglen];
                        //Target context features
                        var ctxt = tOp.Context.ToArray();
                        for (int i = 0; i < cglen - 1; i++)
                        {
                            cg[i] = ctxt[iContextCount - ((cglen - 1)) + i];
                        }
                        var tphr = tOp.TargetPhrase.ToArray();
                        int cglen1 = tphr.Length;
                        // For each target symbol, every n-gram ending at it is emitted, with
                        // lengths 1..TgtGramSize+1. Example, gram size 2, context [x,y], target
                        // [a,...]: cg = [x,y,a] gives "[T1] a", "[T2] y a" and "[T3] x y a".
                        // ShiftLeft then frees the last slot for the next target symbol.
                        for (int j = 0; j < cglen1; j++)
                        {
                            cg[cglen - 1] = tphr[j];
                            for (int i = 0; i < cglen; i++)
                            {
                                var feat = new Feature(m_asiTgtGram[i]);
                                for (int x = cg.Length - i - 1; x < cg.Length; x++)
                                {
                                    feat.Append(cg[x]);
                                }
                                {
                                    l.Add(feat);
                                    //k2rFeats
                                    if (UseK2RFeats && tOp.SourcePhrase.Count == 1 && tOp.SourcePhrase[0] == m_siLengthener)
                                    {
                                        var lfeat = new Feature(feat);
                                        lfeat.Append(m_siLengthenerBigram);
                                        l.Add(lfeat);
                                    }
                                }
                            }
                            Statics.ShiftLeft(cg);
                        }
                    }
                }
                else
                {
                    //Untested and unsupported
                    for (int i = 0; i < iTgtGramSize; i++)
                    {
                        Feature feat = new Feature();
                        feat.Append(m_asiTgtGramPhrase[i]);
                        for (int x = m_iTgtGramSize - (i) - 1; x < tOp.Context.Count; ++x)
                        {
                            feat.Append(tOp.Context[x]);
                        }
                        feat.Append(tOp.TargetPhrase);
                        l.Add(feat);
                    }
                }

                //featurize dictionary inside
                if (m_ht_dict2 != null)
                {
                    int ii = tOp.Context.HashIndex_2;
                    double denom = 0.0;
                    foreach (int sym in tOp.TargetPhrase)
                    {
                        int symm = sym;
                        if (sym == m_siBlank || sym == m_siEOS)
                            symm = m_siEOW;
                        // Once the walk has left the trie (-2), later symbols are skipped until a
                        // blank resets it.
                        if (ii != -2)
                        {
                            double iMaxCnt = m_iMaxCnt;
                            // At the root (-1) the parent count is the total of all entries; at
                            // any other node it is that node's stored maximum.
                            if (ii >= 0)
                                iMaxCnt = m_liCountAtIndex[ii];
                            ii = m_ht_dict2.Walk(ii, symm);

                            double iCnt = 0.00000001;
                            if (ii >= 0)
                                iCnt = m_liCountAtIndex[ii];
                            if (ii == -2)
                                l.Add(new Feature(m_asiTrieThreshCodes[0]));
                            for (int i = 1; i < m_aiTrieThreshs.Length; i++)
                            {
                                if (iMaxCnt >= m_aiTrieThreshs[i] && iCnt < m_aiTrieThreshs[i])
                                {
                                    l.Add(new Feature(m_asiTrieThreshCodes[i]));
                                }
                            }
                            denom += Math.Log(iCnt) - Math.Log(iMaxCnt);
                        }
                        // A blank ends a word, so the next symbol restarts the walk from the root.
                        if (sym == m_siBlank)
                            ii = -1;
                    }
                }
            }

            // Tag 0 leaves features untouched. Any other tag replaces each feature with a tagged
            // copy, and back-off also keeps the untagged original with the same value.
            if (tOp.SourceSent.Tag != 0)
            {
                IntFeatureList q = new IntFeatureList();
                foreach (Common.Collections.Pair<Feature, double> fd in l.FeatVals())
                {
                    Feature fNew = new Feature(fd.First);
                    fNew.Append(tOp.SourceSent.Tag);

                    q.Add(fNew, fd.Second);
                    if (m_bBackOff)
                    {
                        q.Add(fd.First, fd.Second);
                    }
                }
                l = q;
            }

            return l;
        }
        /// <summary>
        /// Advances a trie node over a phrase with the same symbol mapping, reset and fall-off
        /// rules as the feature walk, without emitting features. Returns -1 when no trie is loaded.
        /// </summary>
        public int Walk(int iIndex, Phrase phr)
        {
            if( m_ht_dict2 == null)
            {
                return -1;
            }
            int iStart = iIndex;
            foreach (int sym in phr)
            {
                int symm = sym;
                if (sym == m_siBlank || sym == m_siEOS)
                    symm = m_siEOW;
                if(iStart != -2)
                    iStart = m_ht_dict2.Walk(iStart, symm);

                if (sym == m_siBlank)
                    iStart = -1;
            }
            return iStart;
        }

        /// <summary>
        /// Returns a new list in which symbols outside the mask become Unk, or the input itself
        /// when no mask is set. Example: with mask {5}, [5, 7] becomes [5, Unk].
        /// </summary>
        private IList<int> Mask(IList<int> p)
        {
            if (m_SetiLexMask != null)
            {
                List <int>  fy = new List<int>( p);
                for (int i = 0; i < p.Count; i++)
                {
                    if (m_SetiLexMask.Contains(p[i]))
                    {
                        fy[i] = p[i];
                    }
                    else
                    {
                        fy [i] = m_vocab.Unk;
                    }
                }
                return fy;
            }
            return p;
        }

        private Feature SrcToTgt(TransOp tOp)
        {
            Feature fb = new Feature();
            fb.Append(Mask(tOp.SourcePhrase));
            fb.Append(m_siArrow);
            fb.Append(tOp.TargetPhrase);
            return fb;
        }

        /// <summary>
        /// Sizes the span caches to the sentence length. Until this is called, alternate-sequence
        /// contexts are rebuilt on every call instead of being cached.
        /// </summary>
        public void PrepForSentence(IList<int> liSource)
        {
            m_srcContextCache = new List<Feature>[liSource.Count, liSource.Count];
            m_altContextCaches = new Dictionary<IList<int>, List<Feature>[,]>();
        }
        public void Clear()
        {
            m_srcContextCache = null;
            m_altContextCaches = null;
        }

        /// <summary>
        /// Creates the span table for an alternate sequence on first use, with the same dimensions
        /// as the sentence cache.
        /// </summary>
        private List<Feature>[,] GetAltCache(IList<int> altSeq)
        {
            List<Feature>[,] cache;
            if (!m_altContextCaches.TryGetValue(altSeq, out cache))
            {
                cache = new List<Feature>[m_srcContextCache.GetLength(0), m_srcContextCache.GetLength(1)];
                m_altContextCaches[altSeq] = cache;
            }
            return cache;
        }

        private IList<Feature> SrcContextPrefs(TransOp tOp)
        {
            return SrcContextPrefs(tOp, null);
        }

        /// <summary>
        /// Builds a 2*W symbol window around the span: W symbols before Left, padded with BOS, and
        /// W after Right, padded with EOS past SourceSent.Count. The n-grams taken from it are
        /// labelled by length and offset. A returned cached list is the stored instance, so callers
        /// copy from it rather than appending to it.
        /// </summary>
        private IList<Feature> SrcContextPrefs(TransOp tOp, IList<int> altSeq)
        {
            int left = tOp.Left;
            int right = tOp.Right;
            IList<int> liSeq = Mask(tOp.SourceSent);

            if (altSeq != null)
            {
                liSeq = altSeq;
            }

            IList<Feature> fbag;
            if (m_srcContextCache != null && altSeq != null)
            {
                // Alternate caches are sized from the main sentence, so an alternate sequence must
                // have the same length.
                if (liSeq.Count != m_srcContextCache.GetLength(0))
                    throw new Exception("Cache and provided source don't match");
                List<Feature>[,] altCache = GetAltCache(altSeq);
                if (altCache[left, right] != null)
                    return altCache[left, right];
                fbag = altCache[left, right] = new List<Feature>();
            }
            else
            {
                fbag = new List<Feature>();
            }

            List<int> lsym = new List<int>(2 * m_iSrcContextWindow);
            for (int i = tOp.Left - m_iSrcContextWindow; i < tOp.Left; i++)
            {
                if (i < 0)
                    lsym.Add(BeginOfSentence);
                else
                    lsym.Add(liSeq[i]);
            }
            for (int i = tOp.Right + 1; i <= tOp.Right + m_iSrcContextWindow; i++)
            {
                if (i >= tOp.SourceSent.Count)
                    lsym.Add(EndOfSentence);
                else
                    lsym.Add(liSeq[i]);
            }

            // f2d[i, j] is the (i+1)-gram starting at slot j, built as the unigram at j followed
            // by the i-gram at j+1.
            Feature[,] f2d = new Feature[Math.Min(m_iSrcGramSize, lsym.Count), lsym.Count];
            for (int i = 0; i < m_iSrcGramSize; i++)
            {
                for (int j = 0; j < lsym.Count - i; j++)
                {
                    Feature fb = new Feature();
                    fb.Append(m_aasiSrcCon[i, j]);
                    if (i == 0)
                    {
                        f2d[i, j] = new Feature(lsym[j]);
                    }
                    else
                    {
                        Feature a = new Feature();
                        a.Append(f2d[0, j]);
                        a.Append(f2d[i - 1, j + 1]);
                        f2d[i, j] = a;
                    }
                    // Keeps only grams that start right after the span, end right before it, or
                    // stretch from slot j across the span equally on both sides. Example W=2,
                    // window [l2,l1,r1,r2]: [1g@-1] l1, [1g@1] r1, [2g@-2] l2 l1, [2g@-1] l1 r1,
                    // [2g@1] r1 r2, [4g@-2] l2 l1 r1 r2.
                    if (j == m_iSrcContextWindow ||
                        (j < m_iSrcContextWindow && ((m_iSrcContextWindow - j == i + 1) ||
                        (2 * (m_iSrcContextWindow - j) == i + 1))))
                    {
                        fb.Append(f2d[i, j]);
                        fbag.Add(fb);
                    }
                }
            }

            return fbag;
        }

        public bool IsBackOff() { return m_bBackOff; }

        /// <summary>
        /// Dot product of the op's feature values with the current weights.
        /// </summary>
        public double Score(TransOp tOp)
        {
            double dScore = 0;

            foreach (Pair<int, double> f in GetFeatures(tOp))
            {
                dScore += f.Second * FWeight(f.First);
            }
            return dScore;
        }

        /// <summary>
        /// Accumulates the features of every op in the derivation into one id-keyed vector.
        /// </summary>
        public FeatureVector GetFeatures(Derivation d)
        {
            FeatureVector fvGoldFeats = new FeatureVector();
            foreach (TransOp o in d.Ops())
            {
                foreach (Pair<int, double> p in GetFeatures(o))
                {
                    fvGoldFeats.Add(p.First, p.Second);
                }
            }
            return fvGoldFeats;
        }

        /// <summary>
        /// Like the id-keyed version, but keyed by Feature, so features without an id in the
        /// vocabulary are kept; Update relies on this.
        /// </summary>
        public IntFeatureVector GetIntFeatures(Derivation d)
        {
            IntFeatureVector fvGoldFeats = new IntFeatureVector();
            foreach (TransOp o in d.Ops())
            {
                foreach (Pair<Feature, double> p in GetIntFeatures(o).FeatVals())
                {
                    fvGoldFeats.Add(p.First, p.Second);
                }
            }
            return fvGoldFeats;
        }

        /// <summary>
        /// Registers every feature named in a saved model (the header line is skipped) without
        /// loading its weight. Setting m_bFixFeatures then stops Update from unlocking the
        /// vocabulary, so no later feature gets an id.
        /// </summary>
        public void FixFeatures(String sModel)
        {
            bool bFirst = true;
            m_featVoc.Unlock();
            foreach (String sLine in FileEnum.GetLines(sModel))
            {
                if (bFirst)
                {
                    bFirst = false;
                }
                else
                {
                    String[] asParts = sLine.Split('\t');
                    Feature f = new Feature(asParts[0], m_vocab);
                    m_featVoc.Encode(f);
                }
            }
            m_featVoc.Lock();
            m_bFixFeatures = true;
        }

        /// <summary>
        /// Same sum as Score(TransOp), taken over the whole derivation's feature vector.
        /// </summary>
        public double Score(Derivation d)
        {
            double result = 0.0;
            foreach (Pair<int, double> p in GetFeatures(d).FeatVals())
            {
                result += FWeight(p.First) * p.Second;
            }
            return result;
        }

        public double FWeight(int f)
        {
            return m_weights.FWeight(f);
        }

        public void UpdateWeight(int f, double d)
        {
            m_weights.UpdateWeight(f, d);
        }
        /// <summary>
        /// Scans every feature id in the vocabulary and counts the weights that are exactly
        /// nonzero.
        /// </summary>
        public int NonzeroCount
        {
            get
            {
                int iCount = 0;
                for (int i = 0; i < m_featVoc.VocabSize; i++)
                {
                    if (m_weights.FWeight(i) != 0) iCount++;
                }
                return iCount;
            }
        }
        /// <summary>
        /// Sum of absolute weights over every feature id in the vocabulary.
        /// </summary>
        public double L1Norm
        {
            get
            {
                double result = 0;
                for (int i = 0; i < m_featVoc.VocabSize; i++)
                {
                    result += Math.Abs(m_weights.FWeight(i));
                }
                return result;
            }
        }

        public void AddWeightedFeat(Feature f, double w)
        {
            AddWeightedFeat(m_featVoc.Encode(f), w);
        }

        private void AddWeightedFeat(int f, double w)
        {
            m_weights.AddWeightedFeat(f, w);
        }

        /// <summary>
        /// Perceptron-style step: the change is gold minus response, so a feature occurring equally
        /// often in both cancels and is dropped by the tolerance check. The vocabulary is unlocked
        /// for the id lookups unless features are fixed, and its previous lock state is restored
        /// afterward. Lookups that yield -1 are skipped.
        /// </summary>
        public void Update(IntFeatureVector fResp, IntFeatureVector fGold)
        {
            //now mutate w = w + fGold - fResp
            IntFeatureVector ifv = new IntFeatureVector(fGold);
            ifv.Subtract(fResp);
            FeatureVector fv = new FeatureVector();

            bool locked = m_featVoc.IsLocked;

            if (!m_bFixFeatures)
            {
                m_featVoc.Unlock();
            }

            foreach (Pair<Feature, double> f in ifv.FeatVals())
            {
                if (Math.Abs(f.Second) > m_tolerance)
                {
                    int x = m_featVoc[f.First];
                    if (x != -1)
                    {
                        fv.Add(x, f.Second);
                    }
                }
            }

            if (locked)
            {
                m_featVoc.Lock();
            }
            m_weights.Update(fv, true);
        }

        /// <summary>
        /// The copy shares this handler's feature vocabulary instance, not the copy made by the
        /// copy constructor, and takes its weights from the averaged weight vector.
        /// </summary>
        public FeatureHandler GetAverageFH()
        {
            FeatureHandler fhAvg = new FeatureHandler(this);
            fhAvg.m_featVoc = m_featVoc;
            fhAvg.m_iSrcGramSize = m_iSrcGramSize;
            fhAvg.m_iNumUpdates = m_iNumUpdates;
            fhAvg.m_weights = m_weights.GetAverageWV();
            return fhAvg;
        }

        /// <summary>
        /// Makes a zero-valued update at the highest feature id, then replaces the weights with a
        /// StaticWeightVector built from them.
        /// </summary>
        public void Lock()
        {
            UpdateWeight(m_featVoc.VocabSize - 1, 0);//ensure we're locked in point
            m_weights = new StaticWeightVector(m_weights);
        }

        /// <summary>
        /// Writes the header in the form the loading constructor reads, for example "2 3 True null
        /// 2,20,200,2000". One "feature&lt;TAB&gt;weight" line follows per nonzero weight, so
        /// zero-weight features are dropped and ids are reassigned on reload.
        /// </summary>
        public void Save(String sFile)
        {
            using (TextWriter tw = new StreamWriter(sFile))
            {
                tw.Write("{0} {1} {2}", m_iSrcContextWindow, m_iTgtGramSize, m_bBackOff);
                tw.Write(" {0} ", m_sDict);
                bool f = true;
                foreach (int th in m_aiTrieThreshs)
                {
                    if (f)
                        f = false;
                    else
                        tw.Write(",");
                    tw.Write(th);
                }
                tw.WriteLine();
                for (int i = 0; i < m_featVoc.VocabSize; i++)
                {
                    if (m_weights.FWeight(i) != 0)
                        tw.WriteLine("{0}\t{1}", m_featVoc[i].PrettyPrint(m_vocab), m_weights.FWeight(i));
                }
            }
        }

        /// <summary>
        /// Counts every source context feature of every op in the training derivations, using the
        /// masked main sequence only. Contexts seen once are then removed, so GetIntFeatures
        /// combines only contexts seen at least twice. Removal runs over a copied key list rather
        /// than the live key collection.
        /// </summary>
        public void CountContexts(List<Derivation> ldTrain)
        {
            using (new Timer("Counting contexts"))
            {
                m_ContextCounter = new Counter<Feature>();
                foreach (Derivation d in ldTrain)
                {
                    foreach (TransOp op in d.Ops())
                    {
                        foreach (Feature dFeat in SrcContextPrefs(op))
                        {
                            m_ContextCounter.Increment(dFeat);
                        }
                    }
                }
                int iBefore = m_ContextCounter.Count;
                int iCountDel = 0;
                var keys = new List<Feature>( m_ContextCounter.Keys);
                foreach (Feature dKey in keys)
                {
                    {
                        int iCount = m_ContextCounter[dKey];
                        if (iCount <= 1)
                        {
                            m_ContextCounter.Remove(dKey);
                            iCountDel++;
                        }
                    }
                }
                // Sanity check that the kept and removed counts add up to the original number of
                // contexts.
                if (m_ContextCounter.Count + iCountDel != iBefore)
                    throw new Exception("Huh?");
                Logger.WriteLine("Found {0} valid contexts + {1} unique", m_ContextCounter.Count, iCountDel);
            }
        }

        /// <summary>
        /// Clears the weight of every id currently in the feature vocabulary.
        /// </summary>
        public void ClearWeights()
        {
            for (int i = 0; i < m_featVoc.VocabSize; ++i)
            {
                m_weights.Clear(i);
            }
        }

        public int TgtGramSize
        { get { return m_iTgtGramSize; } }

        public FeatVoc FeatVoc
        { get { return m_featVoc; } }
        public IVocab SymbolVoc
        { get { return m_vocab; } }

        public int Count
        { get { return m_featVoc.VocabSize; } }

        /// <summary>
        /// When false, GetIntFeatures uses the phrase-level "[T{k}p]" target features instead of
        /// per-symbol n-grams.
        /// </summary>
        public bool UseStandardNGram
        {
            get { return m_bUseStandardNgram; }
            set { m_bUseStandardNgram = value; }
        }

        /// <summary>
        /// Enables the extra "[L]" target n-grams for a lone lengthener source symbol.
        /// </summary>
        public bool UseK2RFeats
        {
            get { return m_bUseK2RFeats; }
            set { m_bUseK2RFeats = value; }
        }

        public bool BackOffFromWordTag
        {
            get { return m_bBackOffFromWordTag; }
            set { m_bBackOffFromWordTag = value; }
        }

        /// <summary>
        /// Controls the "[OpCnt]" and "[TgtWdCnt]" features.
        /// </summary>
        public bool IncludeOpCounts
        {
            get { return m_bIncludeOpCounts; }
            set { m_bIncludeOpCounts = value; }
        }

        /// <summary>
        /// Same flag FixFeatures sets; while true, Update leaves the feature vocabulary locked.
        /// </summary>
        public bool NoNewFeatures { get { return m_bFixFeatures; } set { m_bFixFeatures = value; } }

        /// <summary>
        /// Set of source symbols kept by Mask; null disables masking.
        /// </summary>
        public HashSet<int> LexMask { get { return m_SetiLexMask; } set { m_SetiLexMask = value; } }
    }
}
