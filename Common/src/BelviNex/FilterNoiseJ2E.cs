/*
 * Keeps an entry when both sides are punctuation-only or neither is, and drops it when exactly one
 * side is. Entries with fewer than two parts are kept.
 */
using System;
using System.Collections.Generic;

namespace BelviNex
{
    /// <summary>
    /// Drops noisy Japanese-to-English entries: one side made of punctuation only while the other side is not.
    /// </summary>
    class FilterNoiseJ2E
    {
        private GV gv;

        public FilterNoiseJ2E(GV _gv)
        {
            gv = _gv;
        }

        public List<string> PerformFilter(List<string> entries)
        {
            List<string> result = new List<string>(entries.Count);
            foreach (string entry in entries)
            {
                string[] parts = entry.Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.None);
                // Alignment info after wordAlignInfoSeparater is cut from the target before the
                // test. Example: '。' against '.' is kept, while '、' against 'and' is dropped.
                if (parts.Length < 2 || IsPunctuation(parts[0]) == IsPunctuation(parts[1].Split(new string[] { gv.wordAlignInfoSeparater }, StringSplitOptions.None)[0]))
                {
                    result.Add(entry);
                }
            }
            return result;
        }

        private static bool IsPunctuation(string phrase)
        {
            // Whitespace is skipped and Unicode punctuation or symbol characters count. Any other
            // character gives false, and an empty or blank phrase also gives false because any
            // stays unset.
            bool any = false;
            foreach (char c in phrase)
            {
                if (char.IsWhiteSpace(c))
                {
                    continue;
                }
                if (!char.IsPunctuation(c) && !char.IsSymbol(c))
                {
                    return false;
                }
                any = true;
            }
            return any;
        }
    }
}
