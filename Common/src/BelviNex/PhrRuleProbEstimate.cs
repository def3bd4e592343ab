/*
 * Builds the phrase score table in two passes over sorted extraction files. The first pass scores
 * each E2C pair with p(c|e) and lex(c|e), keys the line on the source side and sorts the result
 * into a temporary score file. The second pass streams the C2E pairs and walks that score file
 * forward in step with them, joining on the 'c TAB e TAB' key and appending lex(e|c) and p(e|c).
 * ReadPairs groups the lines into counted pairs with their most frequent alignment, which Lex
 * combines with the word tables.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelviNex
{
    /// <summary>
    /// Scores the extracted phrase pairs (or rules). It reads the sorted extraction files PhraseC2EFile.sorted
    /// ("c TAB e TAB alignment") and PhraseE2CFile.sorted ("e TAB c TAB alignment") and the word translation tables,
    /// and writes PhraseC2EFile.Score, sorted on the source side, one line per pair:
    /// "c TAB e[ || alignment] TAB p(c|e) lex(c|e) lex(e|c) p(e|c)".
    /// Phrase probabilities are relative frequencies with absolute discounting (AbsoluteProbDiscount);
    /// lexical weights follow the pair's most frequent word alignment. Pairs seen fewer than Cutoff_Phrase times are dropped.
    /// </summary>
    class PhrRuleProbEstimate
    {
        private GV gv;

        public PhrRuleProbEstimate(GV _gv)
        {
            gv = _gv;
        }

        /// <summary>
        /// Count is the number of lines carrying this pair; XCount is the sum of Count over every
        /// pair sharing X.
        /// </summary>
        private class PairStat
        {
            public string Key;      // "x TAB y TAB", as in the extraction file
            public string X;
            public string Y;
            public int Count;
            public int XCount;
            public string Align;    // most frequent alignment of the pair
        }

        public void ComputePhraseProb()
        {
            DateTime t1 = DateTime.Now;
            Console.Error.WriteLine("Phrase translation probability estimating ...");

            // C2E gives w(e|c) for lex(e|c), and E2C gives w(c|e) for lex(c|e); both are held in
            // memory keyed 'given TAB word'.
            Dictionary<string, float> wordProbC2E = LoadWordTable(gv.wordTransTableC2E);
            Dictionary<string, float> wordProbE2C = LoadWordTable(gv.wordTransTableE2C);

            // p(c|e) and lex(c|e), keyed and sorted on the source side
            string e2cUnsorted = gv.PhraseE2CFile + ".Score.unsorted";
            FileWriter e2cWriter = new FileWriter(e2cUnsorted, false, gv.defaultEncoding);
            // Here X is the English side and Y the Chinese side, so Prob gives p(c|e). Writing Y
            // first gives the line the same key as the matching C2E pair.
            foreach (PairStat ps in ReadPairs(gv.PhraseE2CFile + ".sorted"))
            {
                e2cWriter.WriteLine(ps.Y + gv.PhraseSeperator + ps.X + gv.PhraseSeperator
                    + Format(Prob(ps)) + " " + Format(Lex(ps, wordProbE2C)));
            }
            e2cWriter.Close();
            Sort sorter = new Sort(gv);
            sorter.sort(e2cUnsorted, gv.PhraseE2CFile + ".Score");
            File.Delete(e2cUnsorted);

            // join with p(e|c) and lex(e|c)
            StreamReader e2cReader = new StreamReader(gv.PhraseE2CFile + ".Score", FileEncoding.GetFileEncoding(gv.PhraseE2CFile + ".Score", gv.defaultEncoding));
            FileWriter scoreWriter = new FileWriter(gv.PhraseC2EFile + ".Score", false, gv.defaultEncoding);
            string e2cLine = e2cReader.ReadLine();
            foreach (PairStat ps in ReadPairs(gv.PhraseC2EFile + ".sorted"))
            {
                // Both inputs are read only forward: the E2C cursor advances while its key is
                // ordinally below the pair's key. This needs the sorted score file and the C2E
                // sorted file to follow the same ordinal order.
                while (e2cLine != null && string.CompareOrdinal(KeyOf(e2cLine), ps.Key) < 0)
                {
                    e2cLine = e2cReader.ReadLine();
                }
                // Pairs under the cutoff are still part of XCount, so they lower the probabilities
                // of the pairs that are kept.
                if (ps.Count < gv.Cutoff_Phrase)
                {
                    continue;
                }
                // When no E2C line matches, p(c|e) is written as 0 and lex(c|e) as
                // Prob_Align_Null_Default.
                string e2cScores = Format(0) + " " + Format(gv.Prob_Align_Null_Default);
                if (e2cLine != null && KeyOf(e2cLine).Equals(ps.Key))
                {
                    // The E2C key is the same text as ps.Key, so the rest of that line is exactly
                    // its two scores.
                    e2cScores = e2cLine.Substring(ps.Key.Length);
                }

                string target = ps.Y.Trim();
                if (gv.To_Append_AlignInfo)
                {
                    target = target + gv.wordAlignInfoSeparater + ps.Align;
                }
                scoreWriter.WriteLine(ps.X.Trim() + gv.PhraseSeperator + target + gv.PhraseSeperator
                    + e2cScores + " " + Format(Lex(ps, wordProbC2E)) + " " + Format(Prob(ps)));
            }
            e2cReader.Close();
            scoreWriter.Close();

            // The sorted extraction files are deleted only after both passes have read them.
            if (!gv.isKeepTmpFiles)
            {
                File.Delete(gv.PhraseC2EFile + ".sorted");
                File.Delete(gv.PhraseE2CFile + ".sorted");
            }

            DateTime t2 = DateTime.Now;
            Console.Error.WriteLine("\tTime cost for phrase translation probability estimating is : {0}", (t2 - t1).ToString());
        }

        /// <summary>
        /// Returns the line up to and including its second PhraseSeperator, which is the form of
        /// PairStat.Key, e.g. 'c TAB e TAB' of 'c TAB e TAB 0.5 0.2'.
        /// </summary>
        private string KeyOf(string line)
        {
            int first = line.IndexOf(gv.PhraseSeperator, StringComparison.Ordinal);
            int second = line.IndexOf(gv.PhraseSeperator, first + gv.PhraseSeperator.Length, StringComparison.Ordinal);
            return line.Substring(0, second + gv.PhraseSeperator.Length);
        }

        /// <summary>
        /// Reads a sorted extraction file and gives each distinct pair with its count, the count of its first side
        /// and its most frequent alignment.
        /// </summary>
        private IEnumerable<PairStat> ReadPairs(string sortedFile)
        {
            StreamReader reader = new StreamReader(sortedFile, FileEncoding.GetFileEncoding(sortedFile, gv.defaultEncoding));
            // Two nested group-bys: current collects the lines of one (X, Y) pair, and group
            // collects the finished pairs of one X. Equal lines must be adjacent, as sorting makes
            // them.
            List<PairStat> group = new List<PairStat>();
            Dictionary<string, int> alignCounts = new Dictionary<string, int>();
            PairStat current = null;
            // The null line at end of file goes through the loop once, so it flushes the last pair
            // and the last group before the break.
            while (true)
            {
                string line = reader.ReadLine();
                string[] items = line == null ? null : line.Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.None);
                if (items != null && items.Length < 2)
                {
                    continue;
                }
                // The pair is closed before the group check, so the last pair of an X joins that
                // X's total. Example: lines 'a b', 'a b', 'a c', 'd e' give (a,b) Count 2 and
                // (a,c) Count 1, both yielded with XCount 3 when 'd e' arrives.
                if (current != null && (items == null || !items[0].Equals(current.X) || !items[1].Equals(current.Y)))
                {
                    current.Align = MostFrequent(alignCounts);
                    alignCounts.Clear();
                    group.Add(current);
                    current = null;
                }
                if (group.Count > 0 && (items == null || !items[0].Equals(group[0].X)))
                {
                    int xCount = 0;
                    foreach (PairStat ps in group)
                    {
                        xCount += ps.Count;
                    }
                    foreach (PairStat ps in group)
                    {
                        ps.XCount = xCount;
                        // A group's pairs are yielded only after the next X's first line, or the
                        // end of the file, has been read.
                        yield return ps;
                    }
                    group.Clear();
                }
                if (items == null)
                {
                    break;
                }
                if (current == null)
                {
                    current = new PairStat();
                    current.X = items[0];
                    current.Y = items[1];
                    current.Key = items[0] + gv.PhraseSeperator + items[1] + gv.PhraseSeperator;
                }
                current.Count++;
                string align = items.Length > 2 ? items[2].Trim() : "";
                int n;
                alignCounts.TryGetValue(align, out n);
                alignCounts[align] = n + 1;
            }
            reader.Close();
        }

        /// <summary>
        /// Ties go to the ordinally smaller alignment, so the result does not depend on dictionary
        /// order. An empty dictionary gives ''.
        /// </summary>
        private static string MostFrequent(Dictionary<string, int> counts)
        {
            string best = "";
            int bestCount = 0;
            foreach (KeyValuePair<string, int> kv in counts)
            {
                if (kv.Value > bestCount || (kv.Value == bestCount && string.CompareOrdinal(kv.Key, best) < 0))
                {
                    best = kv.Key;
                    bestCount = kv.Value;
                }
            }
            return best;
        }

        /// <summary>
        /// Count less the discount, floored at 0, divided by XCount, which is at least Count.
        /// </summary>
        private float Prob(PairStat ps)
        {
            return Math.Max(0, ps.Count - gv.AbsoluteProbDiscount) / ps.XCount;
        }

        /// <summary>
        /// Lexical weight lex(y|x): for each word of y, the mean of w(y_j|x_i) over the x words it is aligned to,
        /// or w(y_j|NULL) when it is unaligned; placeholders of rules are left out.
        /// </summary>
        private float Lex(PairStat ps, Dictionary<string, float> wordProb)
        {
            string[] xWords = ps.X.Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);
            string[] yWords = ps.Y.Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);
            // Each link 'i-j' indexes X with i and Y with j; malformed or out-of-range links are
            // ignored.
            List<int>[] alignedTo = new List<int>[yWords.Length];
            foreach (string link in ps.Align.Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] sep = link.Split('-');
                int i, j;
                if (sep.Length == 2 && int.TryParse(sep[0], out i) && int.TryParse(sep[1], out j)
                    && i >= 0 && i < xWords.Length && j >= 0 && j < yWords.Length)
                {
                    if (alignedTo[j] == null)
                    {
                        alignedTo[j] = new List<int>();
                    }
                    alignedTo[j].Add(i);
                }
            }

            // Example: a Y word aligned to X words with w 0.4 and 0.2 contributes 0.3, and an
            // unaligned Y word with w(y|NULL) 0.5 contributes 0.5, so lex is 0.15.
            float lex = 1.0f;
            for (int j = 0; j < yWords.Length; j++)
            {
                if (IsPlaceHolder(yWords[j]))
                {
                    continue;
                }
                if (alignedTo[j] == null)
                {
                    lex *= WordProb(wordProb, gv.SYMBOL_NULL, yWords[j]);
                    continue;
                }
                float sum = 0;
                int n = 0;
                foreach (int i in alignedTo[j])
                {
                    if (!IsPlaceHolder(xWords[i]))
                    {
                        sum += WordProb(wordProb, xWords[i], yWords[j]);
                        n++;
                    }
                }
                // When every linked X word is a placeholder, n stays 0 and the word adds no
                // factor.
                if (n > 0)
                {
                    lex *= sum / n;
                }
            }
            return lex;
        }

        private bool IsPlaceHolder(string word)
        {
            return word.Equals(gv.FirstPlaceHolder) || word.Equals(gv.SecondPlaceHolder);
        }

        /// <summary>
        /// A pair absent from the table scores Prob_Align_Null_Default rather than 0.
        /// </summary>
        private float WordProb(Dictionary<string, float> wordProb, string given, string word)
        {
            float p;
            if (wordProb.TryGetValue(given + gv.PhraseSeperator + word, out p))
            {
                return p;
            }
            return gv.Prob_Align_Null_Default;
        }

        private Dictionary<string, float> LoadWordTable(string tableFile)
        {
            Dictionary<string, float> table = new Dictionary<string, float>();
            StreamReader reader = new StreamReader(tableFile, FileEncoding.GetFileEncoding(tableFile, gv.defaultEncoding));
            while (!reader.EndOfStream)
            {
                string[] items = reader.ReadLine().Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.None);
                if (items.Length == 3)
                {
                    table[items[0] + gv.PhraseSeperator + items[1]] = float.Parse(items[2]);
                }
            }
            reader.Close();
            return table;
        }

        private static string Format(float score)
        {
            return string.Format("{0:F8}", score);
        }
    }
}
