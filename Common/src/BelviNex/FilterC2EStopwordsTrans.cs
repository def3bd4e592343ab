/*
 * Removes phrase entries whose Chinese side is made only of stopwords while the English side has
 * more words. The stopword set is loaded once, in the constructor. IsStopwordNoise and
 * LoadStopwords are static and internal, so the E2C filter reuses them with the two sides swapped.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelviNex
{
    /// <summary>
    /// Drops noisy translations of Chinese stopwords: a source phrase made of stopwords only keeps no translation
    /// longer than itself. The stopwords are read one a line from c2eStopwordFile under ExtractorDataPath.
    /// </summary>
    class FilterC2EStopwordsTrans
    {
        private GV gv;
        private HashSet<string> stopwords;

        public FilterC2EStopwordsTrans(GV _gv)
        {
            gv = _gv;
            stopwords = LoadStopwords(gv);
        }

        public List<string> ToProcessBasedOnStopwords(List<string> entries)
        {
            List<string> result = new List<string>(entries.Count);
            foreach (string entry in entries)
            {
                // Part 0 is the stopword side and part 1 the other side, which may carry alignment
                // info. Entries with fewer than two parts are kept unchanged.
                string[] parts = entry.Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.None);
                if (parts.Length < 2 || !IsStopwordNoise(gv, stopwords, parts[0], parts[1]))
                {
                    result.Add(entry);
                }
            }
            return result;
        }

        /// <summary>
        /// The stopword side is made of stopwords only and the other side has more words.
        /// </summary>
        internal static bool IsStopwordNoise(GV gv, HashSet<string> stopwords, string stopwordSide, string otherSide)
        {
            // On both sides, text after the first wordAlignInfoSeparater is cut off before the
            // words are counted.
            string[] words = stopwordSide.Split(new string[] { gv.wordAlignInfoSeparater }, StringSplitOptions.None)[0]
                .Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);
            string[] otherWords = otherSide.Split(new string[] { gv.wordAlignInfoSeparater }, StringSplitOptions.None)[0]
                .Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);
            // Example: with x and y in the stopword list, 'x y' against 'p q r' is noise, because
            // 3 words is more than 2. Against 'p q' the entry is kept, since the other side must
            // be strictly longer. An empty stopword side is never noise.
            if (words.Length == 0 || otherWords.Length <= words.Length)
            {
                return false;
            }
            foreach (string word in words)
            {
                if (!stopwords.Contains(word))
                {
                    return false;
                }
            }
            return true;
        }

        internal static HashSet<string> LoadStopwords(GV gv)
        {
            HashSet<string> stopwords = new HashSet<string>();
            string inputFile = Path.Combine(gv.ExtractorDataPath, gv.c2eStopwordFile);
            // A missing file gives an empty set, so no entry is then treated as noise.
            if (!File.Exists(inputFile))
            {
                Console.Error.WriteLine("\tWarning: Did not load stopword file {0} !", inputFile);
                return stopwords;
            }
            StreamReader reader = new StreamReader(inputFile, FileEncoding.GetFileEncoding(inputFile, gv.defaultEncoding));
            while (!reader.EndOfStream)
            {
                // Each line is trimmed and blank lines are skipped. Duplicates merge in the set.
                string word = reader.ReadLine().Trim();
                if (word.Length > 0)
                {
                    stopwords.Add(word);
                }
            }
            reader.Close();
            return stopwords;
        }
    }
}
