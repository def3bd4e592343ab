using System;
using System.Collections.Generic;

namespace BelviNex
{
    /// <summary>
    /// Drops noisy English-to-Chinese entries: a Chinese target phrase made of stopwords only (c2eStopwordFile)
    /// may not translate a longer English phrase.
    /// </summary>
    class FilterNoiseE2C
    {
        private GV gv;
        private HashSet<string> stopwords;

        public FilterNoiseE2C(GV _gv)
        {
            gv = _gv;
            stopwords = FilterC2EStopwordsTrans.LoadStopwords(gv);
        }

        public List<string> PerformFilter(List<string> entries)
        {
            List<string> result = new List<string>(entries.Count);
            foreach (string entry in entries)
            {
                string[] parts = entry.Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.None);
                // The sides are swapped compared with C2E. The Chinese target (second field) is
                // the stopword side and the English source is the side that must not be longer.
                // Alignment info is stripped from both before the words are counted.
                if (parts.Length < 2 || !FilterC2EStopwordsTrans.IsStopwordNoise(gv, stopwords, parts[1], parts[0]))
                {
                    result.Add(entry);
                }
            }
            return result;
        }
    }
}
