/*
 * Tallies how many phrase pairs occur with each small count, optionally split by token length, and
 * uses those tallies to lower raw counts. The constructor reads a count file only for the
 * Good-Turing discount types, so for absolute discounting both tally tables stay null. The
 * modified discount value is derived once from the tallies of counts 1 and 2.
 * ComputeDiscountedCount then applies absolute, Good-Turing or modified Good-Turing discounting,
 * looking up tallies through getCountsOfCounts.
 */
using Common.Collections;
using Common.IO;
using Common.Text;
using Common.Utils;
using System;
using System.Collections.Generic;
using System.Text;

namespace Common.MT.PhraseExtraction
{
    [Serializable]
    public class CountDiscounting
    {
        /// <summary>
        /// used for computing discounted co-occurance counts
        /// </summary>
        public int[] CountsOfCounts;
        /// <summary>
        /// Keyed by (count, token length of the second field); created only when
        /// LengthBasedDiscount is set.
        /// </summary>
        public Dictionary<Pair<int, int>, int> CountsOfCountsWithLength;
        private ParamPhraseExtraction m_param;
        /// <summary>
        /// Remains 0 unless ComputeModifiedDiscount runs.
        /// </summary>
        public double MidifiedDiscountValue;


        public CountDiscounting(string CountsFile, ParamPhraseExtraction Param)
        {
            m_param = Param;
            if (Param.DiscountType == PhraseDiscountingType.GTDiscount || Param.DiscountType == PhraseDiscountingType.ModifiedGTDiscount)
            {
                // Sized DiscountLimit + 1 so counts from 0 through DiscountLimit each have a slot;
                // with no count file given, every tally stays 0.
                CountsOfCounts = new int[Param.DiscountLimit + 1];
                if (Param.LengthBasedDiscount)
                    CountsOfCountsWithLength = new Dictionary<Pair<int,int>,int>();
                if (!string.IsNullOrEmpty(CountsFile))
                {
                    int iDiv1, iDiv2, iDiv3, iDiv4, iDiv5; string sLhs;
                    int iTokenCount; string sRhs; string sCounts; int iCount;
                    foreach (string sPhraseCounts in FileEnum.GetLinesMaybeGZ(CountsFile, new UTF8Encoding(false)))
                    {
                        iDiv1 = FindDivider(sPhraseCounts);
                        iDiv2 = FindDivider(sPhraseCounts, iDiv1 + 5);
                        iDiv3 = FindDivider(sPhraseCounts, iDiv2 + 5);
                        iDiv4 = FindDivider(sPhraseCounts, iDiv3 + 5);
                        // A missing or out-of-order divider stops the whole load with an exception
                        // instead of skipping the line.
                        if (iDiv1 < 0 || iDiv2 - iDiv1 - 5 < 0 ||
                            iDiv3 - iDiv2 - 5 < 0 || iDiv4 - iDiv3 - 5 < 0)
                        {
                            Logger.WriteLine("WARNING: Failed to parse: {0}", sPhraseCounts);
                            throw new Exception("Failed to parse: " + sPhraseCounts);
                        }
                        iDiv5 = -1;
                        if (Param.UseSyntaxNGram)
                        {
                            iDiv5 = FindDivider(sPhraseCounts, iDiv4 + 5);
                            if(iDiv5 < 0 || iDiv5 - iDiv4 - 5 < 0)
                                throw new Exception("Failed to parse: " + sPhraseCounts);
                        }
                        // The token count comes from the field between the first and second
                        // dividers, not from the text before the first.
                        sLhs = sPhraseCounts.Substring(iDiv1 + 5, iDiv2 - iDiv1 - 5);
                        iTokenCount = WhitespaceTokenize.TokenCount(sLhs);
                        sRhs = sPhraseCounts.Substring((Param.UseSyntaxNGram ? iDiv5 : iDiv4) + 5);
                        // The count is the first space-separated token after the last divider, so
                        // "3 7" yields 3.
                        sCounts = sRhs.Split(' ')[0];
                        iCount = int.Parse(sCounts);
                        // Counts above DiscountLimit are not tallied, because they are never
                        // discounted.
                        if (iCount <= Param.DiscountLimit)
                        {
                            CountsOfCounts[iCount]++;
                            if (m_param.LengthBasedDiscount)
                            {
                                Pair<int, int> countWithLength = new Pair<int, int>(iCount, iTokenCount);
                                if (!CountsOfCountsWithLength.ContainsKey(countWithLength))
                                    CountsOfCountsWithLength[countWithLength] = 0;
                                CountsOfCountsWithLength[countWithLength]++;
                            }
                        }
                    }
                    // Runs only after a non-empty file has been read; otherwise
                    // MidifiedDiscountValue stays 0.
                    if (Param.DiscountType == PhraseDiscountingType.ModifiedGTDiscount)
                        ComputeModifiedDiscount();
                }
            }
            Logger.Write("Initialized Phrase Table Discounting with:  {0} ", m_param.DiscountType.ToString());
            if (m_param.DiscountType == PhraseDiscountingType.AbsoluteDiscount)
                Logger.WriteLine("AbsDiscountValue = {0}", m_param.AbsoluteDiscount);
            if (m_param.DiscountType == PhraseDiscountingType.GTDiscount || m_param.DiscountType == PhraseDiscountingType.ModifiedGTDiscount)
                Logger.WriteLine("DiscountLimit = {0}, LengthBasedDiscount = {1}", m_param.DiscountLimit, m_param.LengthBasedDiscount);
        }

        /// <summary>
        /// This computes the "D" value that is subtacted to discount counts
        /// </summary>
        public void ComputeModifiedDiscount()
        {
            // D = n1 / (n1 + 2·n2); with n1 = 600 and n2 = 150 that is 600 / 900 ≈ 0.667, and with
            // both zero the result is NaN. DiscountLimit must be at least 2 for index 2 to exist.
            MidifiedDiscountValue = CountsOfCounts[1] / ((double)(CountsOfCounts[1] + 2 * CountsOfCounts[2]));
        }

        /// <summary>
        /// Absolute discounting can return a negative value, for example 1 - 1.5 = -0.5; an
        /// unrecognized type returns the count unchanged.
        /// </summary>
        public double ComputeDiscountedCount(int count, int length)
        {
            if (m_param.DiscountType == PhraseDiscountingType.AbsoluteDiscount)
            {
                return count - m_param.AbsoluteDiscount;
            }
            else if (m_param.DiscountType == PhraseDiscountingType.GTDiscount ||
                     m_param.DiscountType == PhraseDiscountingType.ModifiedGTDiscount)
            {
                // Counts at or above the limit are trusted as they are.
                if (count >= m_param.DiscountLimit)
                    return count;
                int CountOfCount, NextCountOfCount;
                getCountsOfCounts(count, length, out CountOfCount, out NextCountOfCount);

                double iDiscountedCount;
                // With n1 = 600 and n2 = 150, Good-Turing gives a count of 1 as 2·0.25 = 0.5;
                // modified with D ≈ 0.667 gives 1 - 2·0.667·0.25 ≈ 0.667. A zero n_c makes the
                // division produce infinity or NaN.
                if (m_param.DiscountType == PhraseDiscountingType.GTDiscount)
                    iDiscountedCount = (count + 1) * (NextCountOfCount / (double)CountOfCount);
                else
                    iDiscountedCount = count - (count + 1) * MidifiedDiscountValue * (NextCountOfCount / (double)CountOfCount);
                return iDiscountedCount;
            }
            else
                return count;
        }

        private int FindDivider(string s)
        {
            return FindDivider(s, 0);
        }

        /// <summary>
        /// A start of -1 returns -1 at once, so a missing divider passed straight in stays missing.
        /// </summary>
        private int FindDivider(string s, int iPos)
        {
            if (iPos == -1)
                return -1;
            // The bound keeps i + 4 inside the string while the five characters " ||| " are
            // compared.
            for (int i = iPos; i < s.Length - 5; i++)
            {
                if (s[i] == ' ' && s[i + 1] == '|' && s[i + 2] == '|' && s[i + 3] == '|' && s[i + 4] == ' ')
                    return i;
            }
            return -1; // NOT FOUND!!
        }

        private void getCountsOfCounts(int count, int length, out int CountofCount, out int NextCountOfCount)
        {
            // Clamping to DiscountLimit - 1 keeps nextCount inside CountsOfCounts; callers reach
            // this only with count below the limit, so the clamp leaves such counts unchanged.
            int DiscountLimit = Math.Min(count, m_param.DiscountLimit - 1); // must be less than DiscountLimit
            int nextCount = DiscountLimit + 1;
            CountofCount = CountsOfCounts[DiscountLimit];
            NextCountOfCount = CountsOfCounts[nextCount];

            // The length-specific pair replaces the global one only when both keys exist; if (2,3)
            // exists but (3,3) does not, the global tallies for 2 and 3 are kept.
            if (m_param.LengthBasedDiscount)
            {
                Pair<int, int> countWithLength = new Pair<int, int>(DiscountLimit, length);
                Pair<int, int> nextCountWithLength = new Pair<int, int>(nextCount, length);
                if (CountsOfCountsWithLength.ContainsKey(countWithLength) &&
                    CountsOfCountsWithLength.ContainsKey(nextCountWithLength))
                {
                    CountofCount = CountsOfCountsWithLength[countWithLength];
                    NextCountOfCount = CountsOfCountsWithLength[nextCountWithLength];
                }
            }
        }
    }
}
