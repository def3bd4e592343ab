/*
 * Turns word-aligned sentence pairs into a file of counted discontinuous phrase pairs, using
 * disk-based sort and merge passes. Extract runs an extractor over each alignment and writes three
 * text files: one line per phrase occurrence (target, source, alignment and a fractional weight),
 * plus separate source and target weight files. GatherCounts sorts each file, then sums the
 * weights of identical lines and groups alignments per target-source pair. It joins those with
 * summed target weights, reorders the lines source-first, sorts them again and joins them with
 * summed source weights. Both joins walk two sorted streams forward in step, so every input must
 * be sorted the same way, and fields are split on the five-character " ||| " divider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Common.MT;
using Common.MT.WordAlignment;
using Common.Utils;
using Common.Collections;
using Common.IO;

namespace Common.MT.DiscPhrases
{
    public class DiscPhrasesBuilder
    {

        /// <summary>
        /// UTF-8 without a byte-order mark, used for every read and write so the intermediate files
        /// decode the way they were written.
        /// </summary>
        Encoding m_enc = new UTF8Encoding(false);


        public void Extract(string sDiscPhraseFile, 
                IEnumerable<WordAlignedPair> alignments,
                int iLen, int iGaps, int iSpan, int iMaxSent)
        {
            // The extractor constructor takes span before gaps, the reverse of this method's
            // parameter order.
            DiscPhraseExtractor discPhraseExtractor = new DiscPhraseExtractor(iLen, iSpan, iGaps, iMaxSent);
            using (new Timer("Extracting phrases"))
            {
                GetAllPhrases(alignments, discPhraseExtractor, sDiscPhraseFile);
            }
            GatherCounts(sDiscPhraseFile);
        }

        /// <summary>
        /// Expects the .pass1, .src and .tgt files written by GetAllPhrases. Each step deletes what
        /// it has consumed, so only the raw .pass1 and the final .counts remain, as lines like "S
        /// ||| T ||| 1.5:0-0 0.5:0-1 ||| pairCount tgtCount srcCount".
        /// </summary>
        public void GatherCounts(string sDiscPhraseFile)
        {
            string sSrcTmp = sDiscPhraseFile + ".src";
            string sSrcSorted = sSrcTmp + ".sorted";
            using (new Timer("Sorting LHS"))
            {
                Sort(sSrcTmp, sSrcSorted);
                File.Delete(sSrcTmp);
            }

            string sTgtTmp = sDiscPhraseFile + ".tgt";
            string sTgtSorted = sTgtTmp + ".sorted";
            using (new Timer("Sorting RHS"))
            {
                Sort(sTgtTmp, sTgtSorted);
                File.Delete(sTgtTmp);
            }

            string sPass1 = sDiscPhraseFile + ".pass1";
            string sPass1Sorted = sPass1 + ".sorted";

            using (new Timer("Sorting pass1 pairs"))
            {
                Sort(sPass1, sPass1Sorted);
            }

            string sPass2 = sDiscPhraseFile + ".pass2";
            using (new Timer("Merging RHS counts"))
            {
                Merge1(sPass1Sorted, sTgtSorted, sPass2);
                File.Delete(sPass1Sorted);
                File.Delete(sTgtSorted);
            }

            string sPass2Sorted = sPass2 + ".sorted";
            using (new Timer("Sorting pass2 pairs"))
            {
                // Merge1 writes lines source-first, so they must be re-sorted before being joined
                // with the source-sorted marginals.
                Sort(sPass2, sPass2Sorted);
                File.Delete(sPass2);
            }

            using (new Timer("Merging LHS counts"))
            {
                Merge2(sPass2Sorted, sSrcSorted, sDiscPhraseFile + ".counts");
                File.Delete(sPass2Sorted);
                File.Delete(sSrcSorted);
            }
        }

        /// <summary>
        /// Ordinal prefix test, unlike the culture-sensitive String.StartsWith, so matching agrees
        /// with the ordinal grouping comparisons; a shorter s1 never matches.
        /// </summary>
        bool MyStartsWith(string s1, string s2)
        {
            if (s1.Length < s2.Length)
            {
                return false;
            }
            return 0 == String.CompareOrdinal(s1.Substring(0, s2.Length), s2);
        }


        /// <summary>
        /// Joins each grouped pair with the summed weight of its target side and swaps the first
        /// two fields, so the output can be re-sorted by source.
        /// </summary>
        void Merge1(string sPass1Sorted, string sTgtSorted, string sPass2)
        {
            using (var e = PredomAlign(CountMarginal(FileEnum.GetLines(sPass1Sorted, m_enc))).GetEnumerator())
            using (var et = CountMarginal(FileEnum.GetLines(sTgtSorted, m_enc)).GetEnumerator())
            {
            // Primes the target stream so et.Current is valid before the first comparison.
            if (!et.MoveNext())
            {
                throw new Exception("empty tgt sides!");
            }

            using (StreamWriter sw = new StreamWriter(sPass2, false, m_enc))
            {
                while (e.MoveNext())
                {
                    // Target keys end in " |||", so "a |||" matches "a ||| x ||| ..." but not "a b
                    // ||| ...". Unmatched targets are skipped; running out of them throws.
                    while (!MyStartsWith(e.Current.First, et.Current.First))
                    {
                        if (!et.MoveNext())
                        {
                            throw new Exception("Premature end of tgt sides!");
                        }
                    }
                    // For "T ||| S ||| 1.5:0-0", s1 is "T", s2 is "S" and s3 is "1.5:0-0".
                    int iDiv1 = FindDivider(e.Current.First);
                    int iDiv2 = FindDivider(e.Current.First, iDiv1 + 5);
                    string s3 = e.Current.First.Substring(iDiv2 + 5);
                    string s2 = e.Current.First.Substring(iDiv1 + 5, iDiv2 - iDiv1 - 5);
                    string s1 = e.Current.First.Substring(0, iDiv1);
                    sw.WriteLine("{0} ||| {1} ||| {2} ||| {3} {4}",
                                s2, s1, s3, e.Current.Second, et.Current.Second);
                }
            }
            }
        }

        /// <summary>
        /// Groups consecutive entries with the same target-source pair and lists each alignment
        /// with its weight. For keys "T ||| S ||| 0-0 |||" with 1.5 and "T ||| S ||| 0-1 |||" with
        /// 0.5, it yields "T ||| S ||| 1.5:0-0 0.5:0-1" with 2.
        /// </summary>
        IEnumerable<Pair<string, double>> PredomAlign(IEnumerable<Pair<string, double>> e)
        {
            string s = "";
            StringBuilder sb = new StringBuilder();
            bool b = true;
            string sAlign;
            string sWP;
            double iCount = 0;
            foreach (Pair<string, double> p in e)
            {
                // Entries without a second divider are dropped silently.
                if (SplitApart(p.First, out sWP, out sAlign))
                {
                    if (b)
                    {
                        b = false;
                        s = sWP;
                        sb.AppendFormat(" {0}:{1}", p.Second, sAlign);
                        iCount = p.Second;
                    }
                    else
                    {
                        if (0 == String.CompareOrdinal(sWP, s))
                        {
                            iCount += p.Second;
                            sb.AppendFormat(" {0}:{1}", p.Second, sAlign);
                        }
                        else
                        {
                            yield return new Pair<string, double>(s + " |||" + sb.ToString(), iCount);
                            iCount = p.Second;
                            s = sWP;
                            sb = new StringBuilder();
                            sb.AppendFormat(" {0}:{1}", p.Second, sAlign);
                        }
                    }
                }
            }
            // b is still true only when nothing was split successfully, and then nothing is
            // yielded.
            if (!b)
            {
                yield return new Pair<string, double>(s + " |||" + sb.ToString(), iCount);
            }
        }



        /// <summary>
        /// Expects a CountMarginal key ending in " |||" and strips those four characters first.
        /// Example: "a ||| x ||| 0-0 1-1 |||" gives sPair "a ||| x" and sAlign "0-0 1-1".
        /// </summary>
        bool SplitApart(string s, out string sPair, out string sAlign)
        {
            sPair = "";
            sAlign = "";
            s = s.Substring(0, s.Length - 4);
            int i = SecondDiv(s);
            if (i == -1)
            {
                return false;
            }
            sPair = s.Substring(0, i);
            sAlign = s.Substring(i + 5);
            return true;
        }

        /// <summary>
        /// Compares the text before the second divider; SameTriple does the same up to the third.
        /// </summary>
        bool SamePair(string s1, string s2)
        {
            int i1 = SecondDiv(s1);
            int i2 = SecondDiv(s2);
            if (i1 != i2)
            {
                return false;
            }
            return 0 == String.CompareOrdinal(s1.Substring(0, i1), s2.Substring(0, i2));
        }

        bool SameTriple(string s1, string s2)
        {
            int i1 = ThirdDiv(s1);
            int i2 = ThirdDiv(s2);
            if (i1 != i2)
            {
                return false;
            }
            return 0 == String.CompareOrdinal(s1.Substring(0, i1), s2.Substring(0, i2));
        }

        /// <summary>
        /// Chains searches, each starting just past the previous divider.
        /// </summary>
        int SecondDiv(string s)
        {
            return FindDivider(s, FindDivider(s) + 5);
        }

        int ThirdDiv(string s)
        {
            return FindDivider(s, FindDivider(s, FindDivider(s) + 5) + 5);
        }

        int FindDivider(string s)
        {
            return FindDivider(s, 0);
        }

        /// <summary>
        /// The loop bound means at least one character must follow a divider for it to be found.
        /// Returns -1 when none is found or iPos is -1.
        /// </summary>
        int FindDivider(string s, int iPos)
        {
            if (iPos == -1)
            {
                return -1;
            }
            for (int i = iPos; i < s.Length - 5; i++)
            {
                if (
                    s[i] == ' ' &&
                    s[i + 1] == '|' &&
                    s[i + 2] == '|' &&
                    s[i + 3] == '|' &&
                    s[i + 4] == ' '
                    )
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Scans backwards from the last possible start, so a divider may end the string; strings
        /// shorter than five characters give -1.
        /// </summary>
        int FindLastDivider(string s)
        {
            for (int i = s.Length - 5; i >= 0; i--)
            {
                if (
                    s[i] == ' ' &&
                    s[i + 1] == '|' &&
                    s[i + 2] == '|' &&
                    s[i + 3] == '|' &&
                    s[i + 4] == ' '
                    )
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Sums the trailing numbers of consecutive lines whose text before the last divider is
        /// identical, so the input must be sorted. For "x ||| 0.500" twice, it yields "x |||" with
        /// 1.
        /// </summary>
        IEnumerable<Pair<string, double>> CountMarginal(IEnumerable<string> e)
        {
            string sCur = null;
            double dCount = 0;
            foreach (string s in e)
            {
                int iDivPos = FindLastDivider(s);
                if (iDivPos == -1)
                {
                    throw new Exception("ill-formed string: " + s);
                }
                // Keeps " |||" on the key, which the prefix matching relies on and SplitApart
                // strips.
                string sSansCount = s.Substring(0, iDivPos + 4);

                double dThis = Double.Parse(s.Substring(iDivPos + 5));

                if (sCur == null)
                {
                    sCur = sSansCount;
                    dCount = dThis;
                    continue;
                }
                if (0 == String.CompareOrdinal(sCur, sSansCount))
                {
                    dCount += dThis;
                    continue;
                }

                yield return new Pair<string, double>(sCur, dCount);
                sCur = sSansCount;
                dCount = dThis;
            }
            if (sCur != null)
            {
                yield return new Pair<string, double>(sCur, dCount);
            }
         }

        /// <summary>
        /// Appends to each pass2 line the summed weight of its source side, found the same way
        /// Merge1 finds target weights.
        /// </summary>
        void Merge2(string sPass2Sorted, string sSrcSorted, string sPhrasePairFile)
        {
            using (var e = FileEnum.GetLines(sPass2Sorted, m_enc).GetEnumerator())
            using (var e1 = CountMarginal(FileEnum.GetLines(sSrcSorted, m_enc)).GetEnumerator())
            {
            // Primes the source stream before matching.
            if (!e1.MoveNext())
            {
                throw new Exception("empty src sides!");
            }

            using (StreamWriter sw = new StreamWriter(sPhrasePairFile, false, m_enc))
            {
                while (e.MoveNext())
                {
                    // Pass2 lines are already aggregated, so they are read raw rather than through
                    // CountMarginal.
                    while (!MyStartsWith(e.Current, e1.Current.First))
                    {
                        if (!e1.MoveNext())
                        {
                            throw new Exception("Premature end of src sides!");
                        }
                    }
                    sw.WriteLine("{0} {1}", e.Current, e1.Current.Second);
                }
            }
            }
        }

        /// <summary>
        /// Writes one line to each of the three files per extracted phrase, so the files have equal
        /// line counts.
        /// </summary>
        void GetAllPhrases(IEnumerable<WordAlignedPair> alignments,
                                    DiscPhraseExtractor discPhraseExtractor, string phrFile)
        {
            using (StreamWriter swPhrases = new StreamWriter(phrFile + ".pass1", false, m_enc))
            using (StreamWriter swSource = new StreamWriter(phrFile + ".src", false, m_enc))
            using (StreamWriter swTarget = new StreamWriter(phrFile + ".tgt", false, m_enc))
            {
                int i = 0;
                foreach (WordAlignedPair wap in alignments)

                {
                    // Progress is logged every 1000 alignments.
                    if (++i % 1000 == 0)
                    {
                        Logger.WriteLine("Alignment {0}", i);
                    }
                    foreach (RawPhrasePair rp in discPhraseExtractor.Phrases(wap))
                    {
                        WritePhrase(rp, swPhrases, swSource, swTarget);
                    }
                }
            }
        }   // GetAllPhrases

        /// <summary>
        /// Source and target are written directly before "|||", so the parsers find the " ||| "
        /// divider only if each ends with a space.
        /// </summary>
        void WritePhrase(RawPhrasePair discPhrase, StreamWriter swPhrases, StreamWriter swSource, StreamWriter swTarget)
        {
            // The weight is 1/Denominator rounded to three decimals; for example, a denominator of
            // 3 writes 0.333.
            swPhrases.WriteLine("{0}||| {1}||| {2} ||| {3:0.000}", discPhrase.Target,
                discPhrase.Source, discPhrase.Alignment, 1d / discPhrase.Denominator);
            swSource.WriteLine("{0}||| {1:0.000}", discPhrase.Source, 1d / discPhrase.Denominator);
            swTarget.WriteLine("{0}||| {1:0.000}", discPhrase.Target, 1d / discPhrase.Denominator);
        }

        /// <summary>
        /// The merges depend on all files coming out of this sort in the same order.
        /// </summary>
        void Sort(string sInfile, string sOutfile)
        {
            SortFile.InternalSort(sInfile, sOutfile);
        }
    }

    /// <summary>
    /// One extracted phrase occurrence; the counts give it weight 1/Denominator rather than 1.
    /// </summary>
    public class RawPhrasePair
    {
        public string Source;
        public string Target;
        public string Alignment;
        public int Denominator;
    }  

}
