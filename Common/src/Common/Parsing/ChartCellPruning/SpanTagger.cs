using System;
using System.Collections.Generic;
using Common.IO;
using Common.Text;

namespace Common.Parsing.ChartCellPruning
{
    /// <summary>
    /// Tags each word of a sentence with whether a constituent of more than one word may begin and end at it,
    /// so that the chart parser can skip the cells that can't hold one, and with the parts of speech it may take.
    /// The model file has one line per word: word TAB may-begin (1/0) TAB may-end (1/0) [TAB parts of speech,
    /// comma separated, '*' at the end of one matching any ending]. Lines starting with '#' are comments.
    /// Words the model does not list are not restricted. The first word may always begin and the last always end
    /// a constituent, since the sentence is one.
    /// </summary>
    public class SpanTagger
    {
        private class Entry
        {
            public bool CanStart;
            public bool CanEnd;
            public string Tags;
        }

        /// <summary>
        /// Keyed by the vocab code of the word. A word listed on more than one line keeps only its
        /// last line.
        /// </summary>
        private readonly Dictionary<int, Entry> m_entries = new Dictionary<int, Entry>();

        /// <param name="sModelFile">The model file.</param>
        /// <param name="vocab">The vocab the sentences are encoded in.</param>
        public SpanTagger(string sModelFile, IVocab vocab)
        {
            foreach (string line in FileEnum.GetLines(sModelFile))
            {
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                // Fields past the fourth are ignored. An empty fourth field means the word may
                // take any part of speech.
                string[] rgs = line.Split('\t');
                if (rgs.Length < 3)
                    throw new FormatException("Expecting: WORD \\t MAY_BEGIN \\t MAY_END [\\t TAGS], got: " + line);
                // Only the exact text "1" counts as true, so any other value in a flag field
                // disallows beginning or ending there.
                m_entries[vocab.Encode(rgs[0])] = new Entry
                {
                    CanStart = rgs[1] == "1",
                    CanEnd = rgs[2] == "1",
                    Tags = rgs.Length > 3 && rgs[3].Length > 0 ? rgs[3] : null
                };
            }
        }

        /// <summary>
        /// Fills (allocating them when null) which words can't begin and can't end a constituent of more than one
        /// word, and the parts of speech each word may take (null: any).
        /// </summary>
        public void TagSpans(int[] rgiTerminals, ref bool[] rgbCannotStart, ref bool[] rgbCannotEnd, ref string[] rgsCanStartTags)
        {
            int n = rgiTerminals.Length;
            // Arrays passed in are reused as they are. One shorter than the sentence throws
            // IndexOutOfRangeException, and slots past n are left untouched.
            if (rgbCannotStart == null)
                rgbCannotStart = new bool[n];
            if (rgbCannotEnd == null)
                rgbCannotEnd = new bool[n];
            if (rgsCanStartTags == null)
                rgsCanStartTags = new string[n];

            for (int i = 0; i < n; i++)
            {
                Entry e;
                if (m_entries.TryGetValue(rgiTerminals[i], out e))
                {
                    // Position 0 is never marked as unable to begin and position n-1 never as
                    // unable to end. For n = 1 both flags stay false.
                    rgbCannotStart[i] = !e.CanStart && i > 0;
                    rgbCannotEnd[i] = !e.CanEnd && i < n - 1;
                    rgsCanStartTags[i] = e.Tags;
                }
                else
                {
                    // Every slot is written even for unlisted words, so values left from an
                    // earlier sentence in a reused array are cleared.
                    rgbCannotStart[i] = false;
                    rgbCannotEnd[i] = false;
                    rgsCanStartTags[i] = null;
                }
            }
        }
    }
}
