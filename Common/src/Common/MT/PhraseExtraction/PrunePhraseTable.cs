// This Class is actually in the spirit of a command class, but in order not to create a new project in the solution, 
// we write it as a part of the library!!!

using System;
using System.Text;
using Common.IO;
using Common.Collections;
using System.IO;
using Common.Numeric;
using Common.Text;
using Common.Utils;
using Common.MT.PhrasalDecoder;

namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// Filters phrase-table text files in two ways. The static SimplePhrasePruningForPIT groups
    /// consecutive lines by source phrase, scores each line as a weighted sum of its third column,
    /// and writes the lines that score at least beam times the group's best. An instance built with
    /// test settings runs Prune, which parses each line, applies the rare-count, Fisher exact and
    /// lexical tests in isPrunePhrase to pairs seen fewer than ConfidenceCount times, and copies
    /// the kept lines unchanged. Static helpers count sentences in alignment files.
    /// </summary>
    [Serializable]
    public class PrunePhraseTable
    {

        private static System.Text.Encoding m_enc = PhraseTableBuilder.ptEncoding;

        private FishersExactTest FisherTester;

        readonly int ConfidenceCount;
        readonly double PruneThreshold;

        readonly bool PruneRare;
        readonly bool PruneFisher;
        readonly bool PruneLex;

        /// <summary>
        /// PruneRare is always false, so isRareCount is never reached. The Fisher test is turned
        /// off when nSents is not positive, and the tester, sized by nSents, is built only when
        /// that test stays on.
        /// </summary>
        public PrunePhraseTable(int nSents, int Confidence, double prune, bool Fisher, bool Lex)
        {
            this.ConfidenceCount = Confidence;
            this.PruneThreshold = prune;
            this.PruneRare = false;
            this.PruneFisher = Fisher;
            this.PruneLex = Lex;

            if (nSents <= 0)
                PruneFisher = false;

            if (this.PruneFisher)
            {
                Logger.WriteLine("Init Fisher Exact test   ..");
                this.FisherTester = new FishersExactTest(nSents);
                Logger.WriteLine("Done init Fisher exact test ");
            }
        }

        #region simple pruning for PIT
        /// <summary>
        /// Lines for one source phrase must be adjacent, because a group is flushed whenever the
        /// source changes. The underscore-separated weights, such as '1_0.5_0.5_1', must match the
        /// number of scores in each line's third column. Lines that fail SimplePhraseEntry's checks
        /// are skipped. The reader and the writer both use sourceEncoding.
        /// </summary>
        public static void SimplePhrasePruningForPIT(string InputPhraseTable,
            string OutputPhraseTable,
            string Underscore_Separated_Weights,
            int maxTargetPhrase,
            int minSourceSpan,
            float beam,
            string sourceEncoding,
            string targetEncoding
            )
        {
            StreamReader sr = GZHelper.OpenReaderMaybeGZ(InputPhraseTable, System.Text.Encoding.GetEncoding(sourceEncoding));
            StreamWriter sw = GZHelper.OpenWriterMaybeGZ(OutputPhraseTable, System.Text.Encoding.GetEncoding(sourceEncoding));
            // These static settings must be set before any SimplePhraseEntry is built, since its
            // constructor reads them.
            SimplePhraseEntry.SetMinimalSourcePhraseLength(minSourceSpan);
            string[] saWeights = Underscore_Separated_Weights.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            float[] weights = Array.ConvertAll<string, float>(saWeights, delegate(string x)
            {
                return float.Parse(x);
            }
                );

            SimplePhraseEntry.SetWeights(weights);
            // The queue holds at most maxTargetPhrase entries of the current source group.
            FixedSizePrioQueue<SimplePhraseEntry> queue = new FixedSizePrioQueue<SimplePhraseEntry>(maxTargetPhrase);

            string line;
            int nTotal = 0;
            int nKept = 0;
            while ((line = sr.ReadLine()) != null)
            {
                SimplePhraseEntry pe = new SimplePhraseEntry(line);
                ++nTotal;

                if (nTotal % 10000 == 0)
                    System.Console.Error.Write(".");

                if (pe.Discard)
                    continue;

                if (queue.IsEmpty)
                {
                    queue.Enqueue(pe);
                    continue;
                }

                SimplePhraseEntry bestPhrase = queue.PeekAtBest();
                // A new source phrase closes the current group. Entries scoring at least beam
                // times the score of the entry the queue reports as best are written; with best 10
                // and beam 0.5, scores of 5 or more are kept.
                if (pe.SourcePhrase != bestPhrase.SourcePhrase)
                {
                    float thresh = bestPhrase.score * beam;
                    foreach (SimplePhraseEntry item in queue)
                    {
                        if (item.score >= thresh)
                        {
                            sw.WriteLine(item.FullLine);
                        }
                        ++nKept;
                    }
                    queue.Clear();
                }

                queue.Enqueue(pe);
            }

            // The last group has no following line to trigger its flush, so it is written here.
            if (!queue.IsEmpty)
            {
                float thresh = queue.PeekAtBest().score * beam;
                foreach (SimplePhraseEntry item in queue)
                {
                    if (item.score >= thresh)
                    {
                        sw.WriteLine(item.FullLine);
                    }
                    ++nKept;
                }
                queue.Clear();
            }

            Logger.WriteLine("Read {0} lines, pruned {1} lines", nTotal, nTotal - nKept);
            sr.Close();
            sw.Close();
        }
        #endregion simple phrase pruning

        /// <summary>
        /// When PhraseTableBuilder.IsList reports a list, each line names an alignment file with an
        /// optional integer weight that multiplies its sentence count. For example, 'x.align 2'
        /// over a 300-line file adds 200. Blank lines are skipped.
        /// </summary>
        public static int GetSentenceCountFromAlignList(string alignFile)
        {
            bool fList = PhraseTableBuilder.IsList(alignFile);
            if (fList)
            {
                int nLines = 0;
                foreach (string file in File.ReadAllLines(alignFile))
                {
                    string[] vals = WhitespaceTokenize.TokenizeToArray(file);
                    if (vals.Length < 1) continue;

                    int weight = 1;
                    if (vals.Length > 1) weight = int.Parse(vals[1]);
                    nLines += weight * GetSentenceCountFromAlign(vals[0]);
                }

                return nLines;
            }

            return GetSentenceCountFromAlign(alignFile);
        }

        /// <summary>
        /// Each sentence takes three lines, so a 300-line file gives 100; a line count not
        /// divisible by three throws.
        /// </summary>
        public static int GetSentenceCountFromAlign(string alignFile)
        {
            using (StreamReader sr = GZHelper.OpenReader(alignFile, m_enc, true))
            {
                int nLines = 0;
                while (sr.ReadLine() != null) nLines += 1;
                if (nLines % 3 != 0) throw new Exception("Immature end of alignment file!!");
                return nLines / 3;
            }
        }

        /// <summary>
        /// Streams the table line by line and copies each kept line verbatim rather than rebuilding
        /// it from the parsed pair; progress is logged every million lines.
        /// </summary>
        public void Prune(string InputPhraseTable, string OutputPhraseTable, bool fCompressed)
        {
            int lineCnt = 0;
            int numPhrasesKept = 0;

            Logger.WriteLine("Start Pruning.......");

            using (StreamReader srPT = GZHelper.OpenReader(InputPhraseTable, m_enc, fCompressed))
            using (StreamWriter swPT = GZHelper.OpenWriter(OutputPhraseTable, m_enc, fCompressed))
            {
                string strPTLine;
                while ((strPTLine = srPT.ReadLine()) != null)
                {
                    ++lineCnt;
                    OnePhrasePair pp = PhraseEnum.ParsePhraseLine(strPTLine);
                    if (!this.isPrunePhrase(pp))
                    {
                        swPT.WriteLine(strPTLine);
                        ++numPhrasesKept;
                    }

                    if (lineCnt % 1000000 == 0)
                    {
                        Logger.WriteLine("Total phrases: {0}, kept: {1}", lineCnt, numPhrasesKept);
                    }
                }
            }

            Logger.WriteLine("Total phrases: {0}, kept: {1}", lineCnt, numPhrasesKept);
        }


        /// <summary>
        /// Only pairs with a joint count below ConfidenceCount can be pruned. For those, the rare,
        /// Fisher and lexical tests run in that order, and the first one that fires prunes the
        /// pair.
        /// </summary>
        public bool isPrunePhrase(OnePhrasePair phraseEntry)
        {
            if ((phraseEntry.iJoint < this.ConfidenceCount))
            {
                if (this.PruneRare && this.isRareCount(phraseEntry))
                    return true;
                if (this.PruneFisher)
                {
                    Triple<int, int, int> t = new Triple<int, int, int>(phraseEntry.iSource, phraseEntry.iTarget, phraseEntry.iJoint);

                    if (this.FisherTester.isFisherRareEvent(t))
                        return true;
                }
                if (this.PruneLex && this.LexScorePrune(phraseEntry))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Measures how lopsided a pair is. The two Model1 scores become negative logs, and their
        /// absolute difference is the base. Singletons with a multi-word side also add both
        /// negative logs, and the log of the larger marginal count over the smaller is always
        /// added. Example: dRevModel1 = e^-2, dFwdModel1 = e^-1, iJoint 2, iSource 20 and iTarget
        /// 10 give 1 + ln 2 ≈ 1.69, which is pruned if above PruneThreshold.
        /// </summary>
        private bool LexScorePrune(OnePhrasePair phrase)
        {
            double dirFactor = 0.0;

            double lexTgtgivenSrc = -1 * Math.Log(phrase.dRevModel1);
            double lexSrcgivenTgt = -1 * Math.Log(phrase.dFwdModel1);

            double bidirDiff = Math.Abs(lexTgtgivenSrc - lexSrcgivenTgt);

            int numWordsSrc = OnePhrasePair.WordCount(phrase.sSrc);
            int numWordsTgt = OnePhrasePair.WordCount(phrase.sTgt);

            if (phrase.iJoint == 1)
            {
                if (numWordsTgt > 1 || numWordsSrc > 1)
                {
                    dirFactor = bidirDiff + lexTgtgivenSrc + lexSrcgivenTgt;
                }
                else
                {
                    dirFactor = bidirDiff;
                }
            }
            else
            {
                dirFactor = bidirDiff;
            }

            dirFactor += phrase.iSource > phrase.iTarget ? Math.Log((double)phrase.iSource / phrase.iTarget) : Math.Log((double)phrase.iTarget / phrase.iSource);
            if (dirFactor > this.PruneThreshold)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A pair counts as rare when it was seen once and has more than one word on both sides.
        /// </summary>
        private bool isRareCount(OnePhrasePair phrase)
        {
            int numWordsSrc = OnePhrasePair.WordCount(phrase.sSrc);
            int numWordsTgt = OnePhrasePair.WordCount(phrase.sTgt);

            if ((phrase.iJoint == 1) && (numWordsSrc > 1) && (numWordsTgt > 1))
                return true;

            return false;
        }

        #region helper class
        /// <summary>
        /// Parses one line for the beam pruning. Discard marks lines with fewer than three '|||'
        /// columns, a source that is too short when the minimum is above one, or a score count that
        /// differs from the number of weights.
        /// </summary>
        private class SimplePhraseEntry : IComparable<SimplePhraseEntry>
        {
            public string SourcePhrase;
            public string FullLine;
            public float score;
            private static float[] weights;
            private static int min_source_length;
            public bool Discard;

            static string[] phrase_delim = { "|||" };
            static char[] weight_delim = { ' ', '\t' };

            public static void SetWeights(float[] _weights)
            {
                weights = _weights;
            }

            public static void SetMinimalSourcePhraseLength(int length)
            {
                min_source_length = length;
            }

            public SimplePhraseEntry(string fullLine)
            {
                this.FullLine = fullLine;
                // Splits on '|||' without the surrounding spaces, so SourcePhrase keeps its
                // trailing space; it is only compared with entries split the same way.
                string[] parts = fullLine.Split(phrase_delim, StringSplitOptions.None);

                if (parts.Length < 3)
                {
                    this.Discard = true;
                    return;
                }

                this.SourcePhrase = parts[0];

                string[] saWords;
                if (min_source_length > 1)
                {
                    saWords = this.SourcePhrase.Split(weight_delim, StringSplitOptions.RemoveEmptyEntries);
                    if (saWords.Length < min_source_length)
                    {
                        this.Discard = true;
                        return;
                    }
                }

                string[] scores = parts[2].Split(weight_delim, StringSplitOptions.RemoveEmptyEntries);
                if (scores.Length != weights.Length)
                {
                    this.Discard = true;
                    return;
                }

                // The score is the dot product of the weights and the values in the third column.
                this.score = 0;
                for (int i = 0; i < weights.Length; ++i)
                {
                    this.score += weights[i] * float.Parse(scores[i]);
                }

                this.Discard = false;
            }

            /// <summary>
            /// Orders entries by score alone.
            /// </summary>
            public int CompareTo(SimplePhraseEntry other)
            {
                return score.CompareTo(other.score);
            }
        }
        #endregion
    }
}
