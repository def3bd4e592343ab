using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.Text;
using Microsoft.MT.Common.Tokenization;

namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// What the phrase table files share: their encoding, the column divider " ||| ", counted items written
    /// as "count:item" and the factoid names the word alignments are read with.
    /// </summary>
    public class PhraseTableBuilder
    {
        /// <summary>UTF-8 without a byte order mark.</summary>
        public static readonly Encoding ptEncoding = new UTF8Encoding(false);

        /// <summary>The factoid type of each factoid word; null: inline tags such as &lt;a0&gt; are the factoids.</summary>
        public Dictionary<string, FactoidType> FactoidDict;

        /// <summary>Where the first divider starts, or -1.</summary>
        public static int FindDivider(string s)
        {
            return OnePhrasePair.FindDivider(s, 0);
        }

        /// <summary>Where the first divider at or after iStart starts, or -1.</summary>
        public static int FindDivider(string s, int iStart)
        {
            return OnePhrasePair.FindDivider(s, iStart);
        }

        /// <summary>The (count, item) pairs of a column of "count:item" tokens.</summary>
        public static IEnumerable<Pair<int, string>> ParseAlign(string s)
        {
            foreach (string sTok in WhitespaceTokenize.TokenizeToArray(s))
            {
                int i = sTok.IndexOf(':');
                // IndexOf finds the first colon, so "3:a:b" gives (3, "a:b"); a token with no
                // colon gives -1 and Substring throws.
                yield return new Pair<int, string>(int.Parse(sTok.Substring(0, i)), sTok.Substring(i + 1));
            }
        }

        /// <summary>The counts as "count:item" tokens, the reverse of ParseAlign.</summary>
        public static string CounterToString<K, V>(Dictionary<K, V> counts)
        {
            // Order follows dictionary enumeration, e.g. {x: 2, y: 5} gives "2:x 5:y".
            return string.Join(" ", counts.Select(kvp => kvp.Value + ":" + kvp.Key));
        }

        /// <summary>Whether the alignment file is a list of alignment files (".list"), one a line with an optional weight.</summary>
        public static bool IsList(string sFile)
        {
            // The extension is matched case-insensitively, so ".LIST" counts too.
            return sFile.EndsWith(".list", StringComparison.OrdinalIgnoreCase);
        }
    }
}
