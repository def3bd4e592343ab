/*
 * Trains a word translation table from two line-aligned text files by repeated
 * expectation-maximization, then writes it as "source target probability" lines; the other public
 * methods summarize or compare such tables. ComputeModelOne builds a ModelOneCorpus, which turns
 * the text into cached token-id counts, and one BinarySearchTTableStorage that collects counts and
 * also serves probabilities. The first iteration reads from a uniform model and every later one
 * reads from the table that the previous iteration produced. The diagnostic methods group entries
 * per word into WordInfo records. Each record keeps a sum, a maximum and a priority queue of
 * capacity 10 ordered by TransPair's probability comparison.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.IO;
using System.Linq;
using Common.Collections;
using Common.IO;
using Common.Text;
using Common.Utils;

namespace Common.MT.WordAlignment
{
    public class ModelOne
    {
        /// <summary>
        /// Uses the defaults of keeping the corpus cache files and running the E-step on the
        /// calling thread only.
        /// </summary>
        public static void ComputeModelOne(string sSourceFile, string sTargetFile, string sOutputFile,
            int iIterations, float fThreshold, bool fDumpIntermediate)
        {
            ComputeModelOne(sSourceFile, sTargetFile, sOutputFile, iIterations, fThreshold, fDumpIntermediate, true, 1);
        }

        public static void ComputeModelOne(string sSourceFile, string sTargetFile, string sOutputFile,
            int iIterations, float fThreshold, bool fDumpIntermediate, bool saveCorpus, int numThreads)
        {
            // The corpus cache sits next to the output. Deleting a leftover cache forces
            // ModelOneCorpus to rebuild it from the text files rather than reuse it with old vocab
            // files.
            string corpus_file = sOutputFile + ".corpus";
            if (!saveCorpus && File.Exists(corpus_file))
            {
                File.Delete(corpus_file);
            }
            ModelOneCorpus Corpus = new ModelOneCorpus(sSourceFile, sTargetFile, corpus_file);

            // The storage is both the count accumulator and, through the cast below, the model
            // that later iterations read. Both variables refer to the same object.
            ITTableStorage tTable = new BinarySearchTTableStorage(Corpus);
            IWordTranslationModel mUniform = new UniformWordTranslationModel();
            IWordTranslationModel mTable = (IWordTranslationModel)tTable;

            // Compute clears the counts before its E-step reads probabilities, so reading from and
            // writing to the same table within one iteration works. After iteration 1, mUniform is
            // switched to the table, so every later iteration reads the previous iteration's
            // probabilities.
            for (int i = 1; i <= iIterations; ++i)
            {
                using (Timer tIter = new Timer("iteration " + i))
                {
                    // Smoothing is fixed at 0 here, so an unseen pair gets no probability mass in
                    // the M-step.
                    double dLogProb = ModelOneCompute.Compute(mUniform, tTable, Corpus.Pairs(), Corpus.SourceVocab, Corpus.TargetVocab, fThreshold, 0, numThreads);
                    Logger.WriteLine("Logprob : {0}", dLogProb);
                    mUniform = mTable;

                    // Intermediate dumps are named after the output path plus the iteration
                    // number, for example out.1 and out.2. The last iteration is skipped because
                    // the final model is written to the plain output path after the loop.
                    if (fDumpIntermediate && i < iIterations)
                    {
                        using (StreamWriter sw = new StreamWriter(sOutputFile + "." + i))
                        {
                            WriteModel(sw, mTable, Corpus, fThreshold);
                        }
                    }
                }
            }

            using (StreamWriter sw = new StreamWriter(sOutputFile))
            {
                WriteModel(sw, mTable, Corpus, fThreshold);
            }

            // Removes the count file and both vocab files that ModelOneCorpus created or reused.
            if (!saveCorpus)
            {
                Corpus.Delete();
            }
        }

        /// <summary>
        /// Each key is a (source id, target id) pair that is turned back into words through the
        /// corpus vocabularies. Entries with probability below the threshold are dropped, and an
        /// entry exactly at the threshold is kept. Line order follows m.Keys().
        /// </summary>
        public static void WriteModel(TextWriter tw, IWordTranslationModel m, ModelOneCorpus c, float fThresh)
        {
            foreach (Pair<int, int> pKey in m.Keys())
            {
                float prob = m.Prob(pKey.First, pKey.Second);
                if (prob < fThresh)
                    continue;

                tw.WriteLine("{0} {1} {2}",
                    c.SourceVocab[pKey.First],
                    c.TargetVocab[pKey.Second],
                    prob);
            }
        }

        /// <summary>
        /// Writes one summary line per source word in UTF-16. The lines are in ordinal-free string
        /// order, because Inspect returns a SortedDictionary with the default string comparer.
        /// </summary>
        public static void InspectTTable(IWordTranslationModel iwtm, IVocab vocSrc, IVocab vocTgt, string sOut)
        {
            SortedDictionary<string, WordInfo> sdbiv = Inspect(iwtm, vocSrc, vocTgt);
            using (StreamWriter sw = new StreamWriter(sOut, false, Encoding.Unicode))
            {
                foreach (WordInfo bi in sdbiv.Values)
                {
                    sw.WriteLine(bi.ToString());
                }
            }
        }

        /// <summary>
        /// Accumulates, for one word, the sum and maximum of the probabilities passed to AddPair.
        /// Each pair is also offered to a priority queue whose capacity is set by the constructor.
        /// </summary>
        private class WordInfo
        {
            public string Word;
            public double ProbSum, MaxProb;
            public FixedSizePrioQueue<TransPair> q;

            public WordInfo(string sWord, int iMaxKeepShort)
            {
                Word = sWord;
                q = new FixedSizePrioQueue<TransPair>(iMaxKeepShort);
            }

            /// <summary>
            /// MaxProb starts at 0, so the maximum only reflects probabilities above zero.
            /// </summary>
            public void AddPair(string sWord, double dProb)
            {
                ProbSum += dProb;
                MaxProb = Math.Max(MaxProb, dProb);
                TransPair tpNew = new TransPair(sWord, dProb);

                q.Enqueue(tpNew);
            }

            /// <summary>
            /// Produces "max&lt;TAB&gt;sum&lt;TAB&gt;word" followed by "&lt;TAB&gt;prob=word" for
            /// each queued pair in the queue's enumeration order. For example, MaxProb 0.5 and
            /// ProbSum 0.75 for "house" start with "0.5000\t0.7500\thouse".
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0:0.0000}\t{1:0.0000}\t{2}", MaxProb, ProbSum, Word);
                foreach (TransPair tp in q)
                {
                    sb.AppendFormat("\t{1:0.0000}={0}", tp.Word, tp.Prob);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Orders pairs by probability, ascending, through the sign of the difference. For example,
        /// 0.3 compared with 0.5 gives -1. The non-generic CompareTo treats any object that is not
        /// a TransPair, null included, as smaller than this one.
        /// </summary>
        private class TransPair : IComparable<TransPair>, IComparable
        {
            public string Word;
            public double Prob;

            public TransPair(string s, double d)
            {
                Word = s;
                Prob = d;
            }

            #region IComparable<TransPair> Members
            public int CompareTo(TransPair other)
            {
                return Math.Sign(Prob - other.Prob);
            }
            #endregion

            #region IComparable Members
            public int CompareTo(object obj)
            {
                if(obj is TransPair)
                    return this.CompareTo((TransPair)obj);

                return 1;
            }
            #endregion
        }

        /// <summary>
        /// Groups every model entry under its source word string and feeds the target word and
        /// probability into that word's WordInfo. The first occurrence of a word creates its record
        /// with queue capacity 10.
        /// </summary>
        private static SortedDictionary<string, WordInfo> Inspect(IWordTranslationModel iwtm, IVocab vocSrc, IVocab vocTgt)
        {
            SortedDictionary<string, WordInfo> sdWID = new SortedDictionary<string, WordInfo>();
            WordInfo bi;
            foreach (Pair<int, int> pair in iwtm.Keys())
            {
                if (!sdWID.TryGetValue(vocSrc[pair.First], out bi))
                    sdWID[vocSrc[pair.First]] = bi = new WordInfo(vocSrc[pair.First], 10);

                bi.AddPair(vocTgt[pair.Second], iwtm.Prob(pair.First, pair.Second));
            }
            return sdWID;
        }

        /// <summary>
        /// Reads a model file that has space-separated columns and groups the lines by column 1,
        /// with column 0 as the translation. WriteModel puts the source word in column 0, so on its
        /// output this groups by target word. The lines are written in the Dictionary's enumeration
        /// order, not sorted.
        /// </summary>
        public static void InspectModelOne(string sModelFile, string sDebugOutput)
        {
            Dictionary<string, WordInfo> dWID = new Dictionary<string, WordInfo>();
            foreach (string sLine in FileEnum.GetLines(sModelFile))
            {
                string[] rgs = sLine.Split(' ');
                string sSrc = rgs[1];
                string sTgt = rgs[0];
                double dProb = double.Parse(rgs[2]);

                // does the word already have an entry?
                WordInfo bi;
                if (!dWID.TryGetValue(sSrc, out bi))
                    dWID[sSrc] = bi = new WordInfo(sSrc, 10);

                bi.AddPair(sTgt, dProb);
            }

            // dump the debug output
            using (StreamWriter sw = new StreamWriter(sDebugOutput, false, Encoding.Unicode))
            {
                foreach (WordInfo bi in dWID.Values)
                {
                    sw.WriteLine(bi.ToString());
                }
            }
        }

        /// <summary>
        /// Uses the same column convention as InspectModelOne but keeps only entries strictly above
        /// dThresh. Each list is sorted by ascending probability through TransPair's comparison.
        /// </summary>
        private static Dictionary<string, List<TransPair>> ReadDict(string sModelFile, double dThresh)
        {
            Dictionary<string, List<TransPair>> dWID = new Dictionary<string, List<TransPair>>();
            foreach (string sLine in FileEnum.GetLines(sModelFile))
            {
                string[] rgs = sLine.Split(' ');
                string sSrc = rgs[1];
                string sTgt = rgs[0];
                double dProb = double.Parse(rgs[2]);

                if (dProb <= dThresh)
                    continue;

                // does the word already have an entry?
                List<TransPair> bi;
                if (!dWID.TryGetValue(sSrc, out bi))
                    dWID[sSrc] = bi = new List<TransPair>();

                bi.Add(new TransPair(sTgt, dProb));
            }
            foreach (List<TransPair> bi in dWID.Values)
            {
                bi.Sort();
            }

            return dWID;
        }

        /// <summary>
        /// For each key present in both models, it records every translation word's probability
        /// change from the first model to the second. Keys found only in the first model are logged
        /// and skipped. Keys found only in the second model are never visited.
        /// </summary>
        public static void CompareModelOne(string sFirstModel, string sSecondModel, double dThresh, string sDebugOutput)
        {
            Dictionary<string, List<TransPair>> first_dict = ReadDict(sFirstModel, dThresh);
            Dictionary<string, List<TransPair>> second_dict = ReadDict(sSecondModel, dThresh);

            Dictionary<string, WordInfo> dWID = new Dictionary<string, WordInfo>();

            Comparison<TransPair> CompareTransPair = delegate(TransPair tp1, TransPair tp2) 
            { 
                return tp1.Word.CompareTo(tp2.Word); 
            };

            using (StreamWriter sw = new StreamWriter(sDebugOutput, false, Encoding.Unicode))
            {
                foreach (KeyValuePair<string, List<TransPair>> item in first_dict)
                {
                    List<TransPair> first = item.Value;
                    List<TransPair> second;
                    if (!second_dict.TryGetValue(item.Key, out second))
                    {
                        Logger.WriteLine("WARNING: missing key in 2: {0}", item.Key);
                        continue;
                    }
                    // PairMerge needs both lists sorted by the same word comparison so that equal
                    // words line up. This replaces the probability order that ReadDict applied.
                    first.Sort(CompareTransPair); // order by words in each list
                    second.Sort(CompareTransPair);

                    WordInfo bi = new WordInfo(item.Key, 10);
                    foreach (Pair<TransPair, TransPair> pair in PairMerge<TransPair>.Merge(first, second, CompareTransPair))
                    {
                        // The merge is expected to yield at least one side for every pair. If both
                        // sides are null, an exception is thrown.
                        if (pair.First == null && pair.Second == null)
                            throw new Exception("problem -- both values are null!");

                        string sWord = (pair.First != null) ? pair.First.Word : pair.Second.Word;
                        // A word missing from one side counts as probability 0 there, so dDif is
                        // the second probability minus the first. For example, 0.4 in the first
                        // and 0.1 in the second gives -0.3, which is stored as "-word" with 0.3. A
                        // difference of exactly 0 gets the "+" prefix.
                        double dDif = -((pair.First != null ? pair.First.Prob : 0) - (pair.Second != null ? pair.Second.Prob : 0));

                        if (dDif < 0)
                            sWord = "-" + sWord;
                        else
                            sWord = "+" + sWord;

                        bi.AddPair(sWord, Math.Abs(dDif));
                    }

                    sw.WriteLine(bi.ToString());
                }

            }
        }
    }
}
