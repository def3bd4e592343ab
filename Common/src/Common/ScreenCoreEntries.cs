/*
 * Filters a translation table down to the lines whose source side can occur in a development set.
 * SelectCoreItemSet first reads the dev file and turns each dev sentence into keys in one of two
 * private hashtables. For phrases the keys are contiguous n-grams; for rules they are gapped
 * patterns. It then streams the table and copies only the lines whose first field is one of those
 * keys. BuildPhrHash and BuildRuleHash fill the hashtables through IncNgramCount. The hashtables
 * live on the instance and are never cleared, so a later call also keeps lines matching keys from
 * earlier calls.
 */
using System;
using System.Text;
using System.Collections;
using System.IO;

namespace BelviNex
{
    class ScreenCoreEntries
    {
        /// <summary>
        /// Keys are contiguous word n-grams from dev sentences; values are occurrence counts,
        /// though filtering only checks whether a key is present.
        /// </summary>
        private Hashtable m_phrHash;
        /// <summary>
        /// Keys are rule source patterns in which '#' marks a gap; values are counts, used only
        /// through key presence.
        /// </summary>
        private Hashtable m_ruleHash;
        private GV gv;
        public ScreenCoreEntries(GV _gv)
        {
            gv = _gv; ;
            m_phrHash = new Hashtable();
            m_ruleHash = new Hashtable();
        }

        public void SelectCoreItemSet(string transTable, string devFile, bool isPickoutRule, string outCoreTable)
        {
            //Only hold in mind the rule/phrase related with the dev file
            Console.Error.WriteLine("\tScreen {0} table based on the dev file...", isPickoutRule ? "rule" : "phrase");
            StreamReader reader = new StreamReader(devFile, FileEncoding.GetFileEncoding(devFile, gv.defaultEncoding));
            while (!reader.EndOfStream)
            {
                string line = reader.ReadLine().Trim();
                // The dev file is read in six-line records: the first line holds the source
                // sentence before " |||| ", and the next five lines are read and discarded.
                for (int i = 0; i < 5; i++)
                {
                    reader.ReadLine();
                }
                string sourcePhraseStr = line.Split(new string[] { " |||| " }, StringSplitOptions.RemoveEmptyEntries)[0];
                string[] sourcePhraseWords = sourcePhraseStr.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                
                // rule
                if (isPickoutRule)
                {
                    BuildRuleHash(sourcePhraseWords);
                }
                // phr (allow overlap among all the tables)
                else
                {
                    BuildPhrHash(sourcePhraseWords);
                }
            }
            reader.Close();

            // Filter the items according to the source phrase appeared in both 'dev set'
            StreamReader fileIn = new StreamReader(transTable, FileEncoding.GetFileEncoding(transTable, gv.defaultEncoding));
            FileWriter fileOut = new FileWriter(outCoreTable, false, Encoding.GetEncoding(gv.outputEncoding));
            while (!fileIn.EndOfStream)
            {
                string line = fileIn.ReadLine().Trim();
                // The first field of a table line, before outputFormatSeparater, is the source
                // side matched against the dev-derived keys; a matching line is written back
                // unchanged.
                string[] items = line.Split(new string[] { gv.outputFormatSeparater }, StringSplitOptions.RemoveEmptyEntries);
                if ((isPickoutRule && m_ruleHash.ContainsKey(items[0])) ||
                    (!isPickoutRule && m_phrHash.ContainsKey(items[0])))
                {
                    fileOut.WriteLine(line);
                }
            }
            fileIn.Close();
            fileOut.Close();
        }

        // Hold in mind the phrase appeared in both set
        private void BuildPhrHash(string[] words)
        {
            for (int wordIndex = 0; wordIndex < words.Length; wordIndex++)
            {
                string ngm = "";
                // Example with words a b c and MaxLenSrcPhr 2: keys a, a b, b, b c and c are
                // recorded, since the inner loop also stops at the sentence end.
                for (int len = 0; len < gv.MaxLenSrcPhr && wordIndex + len < words.Length; len++)
                {
                    ngm = ngm + words[wordIndex + len] + " ";
                    IncNgramCount(m_phrHash, ngm.Trim());
                }
            }
        }

        // Hold in mind the rule appeared in both set
        private void BuildRuleHash(string[] word)
        {
            int len = word.Length;
            // A pattern starting at word i may only use words before index i + maxRuleLen, so it
            // spans at most maxRuleLen words.
            int maxRuleLen = gv.MaximumPhraseLen;
            string ngm;
            StringBuilder gram_sb = new StringBuilder();

            for (int i = 0; i < len; i++)
            {
                // Records word[i] followed by two gaps once for each way of placing them within
                // the span; the key depends only on i. Example: with len 5 and maxRuleLen 5, i 0
                // gives (j,k) pairs (2,3), (2,4) and (3,4), so "word[0] # #" is counted three
                // times.
                for (int j = i + 2; j < len && j < i + maxRuleLen; j++)
                {
                    for (int k = j + 1; k < len && k < i + maxRuleLen; k++)
                    {
                        ngm = word[i] + " # #";
                        IncNgramCount(m_ruleHash, ngm);
                    }
                }
            }
            for (int i = 0; i < len; i++)
            {
                // Records three single words separated by gaps of at least one word each. Example:
                // with len 5 and maxRuleLen 5, only i 0, j 2, k 4 fits, giving word[0] # word[2] #
                // word[4].
                for (int j = i + 2; j < len && j < i + maxRuleLen; j++)
                {
                    for (int k = j + 2; k < len && k < i + maxRuleLen; k++)
                    {
                        ngm = word[i] + " # " + word[j] + " # " + word[k];
                        IncNgramCount(m_ruleHash, ngm);
                    }
                }
            }
            for (int i = 0; i < len; i++)
            {
                // Builds contiguous spans of up to four words from i. A leading '#' is added only
                // when words come before the span, and a trailing '#' only when words follow it.
                // Both are added only for spans of at most three words. Example: for a b c at i 1,
                // span b gives # b, b # and # b #, while span b c gives only # b c.
                gram_sb.Remove(0, gram_sb.Length);
                for (int j = 0; j < 4 && i + j < len; j++)
                {
                    if (j > 0) gram_sb.Append(' ');
                    gram_sb.Append(word[i + j]);
                    if (i > 0)
                    {
                        ngm = "# " + gram_sb;
                        IncNgramCount(m_ruleHash, ngm);
                    }
                    if (i + j < len - 1)
                    {
                        ngm = gram_sb + " #";
                        IncNgramCount(m_ruleHash, ngm);
                    }
                    if (i > 0 && i + j < len - 1 && j < 3)
                    {
                        ngm = "# " + gram_sb + " #";
                        IncNgramCount(m_ruleHash, ngm);
                    }
                }
            }
            for (int start = 0; start < len; start++)
            {
                // Patterns of word[start], a gap of at least one word, then word[j], extended by
                // up to two words after j; some variants get a '#' on a side where more words
                // remain.
                for (int j = start + 2; j < len && j < start + maxRuleLen; j++)
                {
                    string rule = word[start] + " # " + word[j];
                    ngm = rule;
                    IncNgramCount(m_ruleHash, ngm);
                    if (j + 1 < len)
                    {
                        ngm = rule + " #";
                        IncNgramCount(m_ruleHash, ngm);
                    }
                    if (start > 0)
                    {
                        ngm = "# " + rule;
                        IncNgramCount(m_ruleHash, ngm);
                    }
                    if (j + 1 < len)
                    {
                        rule = rule + " " + word[j + 1];
                        ngm = rule;
                        IncNgramCount(m_ruleHash, ngm);
                        if (j + 2 < len)
                        {
                            ngm = rule + " #";
                            IncNgramCount(m_ruleHash, ngm);
                        }
                        if (start > 0)
                        {
                            ngm = "# " + rule;
                            IncNgramCount(m_ruleHash, ngm);
                        }
                    }
                    if (j + 2 < len)
                    {
                        ngm = word[start] + " # " + word[j] + ' ' + word[j + 1] + ' ' + word[j + 2];
                        IncNgramCount(m_ruleHash, ngm);
                    }
                }
                for (int j = start + 3; j < len && j < start + maxRuleLen; j++)
                {
                    // Same shape with two leading words, so j starts three past start to leave at
                    // least one word for the gap.
                    string rule = word[start] + " " + word[start + 1] + " # " + word[j];
                    ngm = rule;
                    IncNgramCount(m_ruleHash, ngm);
                    if (j + 1 < len)
                    {
                        ngm = rule + " #";
                        IncNgramCount(m_ruleHash, ngm);
                    }
                    if (start > 0)
                    {
                        ngm = "# " + rule;
                        IncNgramCount(m_ruleHash, ngm);
                    }
                    if (j + 1 < len)
                    {
                        ngm = rule + " " + word[j + 1];
                        IncNgramCount(m_ruleHash, ngm);
                    }
                }
                for (int j = start + 4; j < len && j < start + maxRuleLen; j++)
                {
                    // Three leading words, a gap of at least one word and one final word, with no
                    // flanking gaps.
                    ngm = word[start] + " " + word[start + 1] + ' ' + word[start + 2] + " # " + word[j];
                    IncNgramCount(m_ruleHash, ngm);
                }
            }
        }

        /// <summary>
        /// Counts are stored as boxed Int32 values, starting at 1 for a new key.
        /// </summary>
        private void IncNgramCount(Hashtable h, string ngm)
        {
            if (h.ContainsKey(ngm))
            {
                h[ngm] = (Int32)h[ngm] + 1;
            }
            else
            {
                h[ngm] = 1;
            }
        }
    }
}
