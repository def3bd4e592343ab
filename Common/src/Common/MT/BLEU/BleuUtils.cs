using System;
using Common.Utils;
using Common.IO;
using Common.Collections;
using System.Globalization;

namespace Common.MT.BLEU
{
    public class BleuUtils
    {
        public static BleuFeatures ComputeFileBleuScore(int iNGramOrder, string sRefFile, string sTestFile, BleuFeatures.ReferenceLength rl)
        {
            // One reference per test line, case-insensitive, with no culture given.
            return CSComputeFileBleuScore(iNGramOrder, false, rl, 1, sRefFile, sTestFile, "", null);
        }

        /// <summary>
        /// This method computes the BLEU score of a test file against a reference file.
        /// 
        /// The reference file is read in groups of nref lines, one group for each
        /// line of the test file.
        /// </summary>
        /// <param name="iNGramOrder">Maximum ngram order for computing BLEU</param>
        /// <param name="sRefFile">Location of reference translation</param>
        /// <param name="sTestFile">Location of test translation.</param>
        /// <returns>A BleuFeatures counter detailing the quantities involved in the BLEU score.</returns>
        public static BleuFeatures CSComputeFileBleuScore(int iNGramOrder, bool caseSensitive, BleuFeatures.ReferenceLength rl, int nref, string sRefFile, string sTestFile, String BLEUweights, System.Globalization.CultureInfo TLA=null, bool ignorePunctuation = false)
        {
            BleuFeatures bf = new BleuFeatures(iNGramOrder, caseSensitive, rl, BLEUweights, TLA, ignorePunctuation);
            BleuFeatures per_line = new BleuFeatures(iNGramOrder, caseSensitive, rl, BLEUweights, TLA, ignorePunctuation);
            int iUntranslated = 0;


            foreach (Pair<string[], string> pair in PairEnum<string[],string>.E(Common.IO.FileEnum.GetLines(sRefFile, nref), FileEnum.GetLines(sTestFile)))
            {
                string[] rgsRef = pair.First;
                string sCandidate = pair.Second;

                if (sCandidate.Length > 0)
                {
                    per_line.ComputeBLEU(sCandidate, rgsRef);
                    bf.Add(per_line);
                    // per_line is reused, so its counts must be cleared here or they would be
                    // added again for the next sentence.
                    per_line.Clear();
                }
                else
                {
                    // Empty candidates add no n-gram counts but still count toward m_sent.
                    iUntranslated++;
                }
                bf.m_sent++;
            }

            bf.m_Untranslated = iUntranslated;
            return bf;
        }
    }
}
