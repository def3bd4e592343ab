/*
 * Counts word translations over a corpus read as three parallel files of source text, target text
 * and links, then turns the counts into relative frequencies. Each valid link adds one count in
 * each direction to nested count tables. Optionally, unaligned words also add counts against the
 * NULL symbol. After the whole corpus is read, WriteTable normalizes each row so that its
 * probabilities sum to 1.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelviNex
{
    /// <summary>
    /// Estimates the word translation tables of the word-aligned corpus by relative frequency of its links:
    /// wordTransTableC2E holds "c TAB e TAB p(e|c)", wordTransTableE2C holds "e TAB c TAB p(c|e)".
    /// Unaligned words are counted as translations of (and into) the NULL symbol.
    /// </summary>
    class WordTransProbEstimate
    {
        private GV gv;

        public WordTransProbEstimate(GV _gv)
        {
            gv = _gv;
        }

        public void ComputeWordProb()
        {
            DateTime t1 = DateTime.Now;
            Console.Error.WriteLine("Word translation probability estimating ...");

            // The outer key is the given word and the inner key the translated word.
            // countC2E[c][e] and countE2C[e][c] grow together for each link.
            Dictionary<string, Dictionary<string, int>> countC2E = new Dictionary<string, Dictionary<string, int>>();
            Dictionary<string, Dictionary<string, int>> countE2C = new Dictionary<string, Dictionary<string, int>>();

            StreamReader srcReader = new StreamReader(gv.SrcText, FileEncoding.GetFileEncoding(gv.SrcText, gv.defaultEncoding));
            StreamReader tarReader = new StreamReader(gv.TarText, FileEncoding.GetFileEncoding(gv.TarText, gv.defaultEncoding));
            StreamReader alignReader = new StreamReader(gv.AlignTableFile, FileEncoding.GetFileEncoding(gv.AlignTableFile, gv.defaultEncoding));
            // Lines are paired by position, and reading stops at the end of the shortest of the
            // three files.
            while (!srcReader.EndOfStream && !tarReader.EndOfStream && !alignReader.EndOfStream)
            {
                string[] srcWords = srcReader.ReadLine().Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);
                string[] tarWords = tarReader.ReadLine().Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);
                string[] links = alignReader.ReadLine().Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);
                // A sentence with no links adds nothing, not even NULL counts.
                if (links.Length == 0)
                {
                    continue;
                }
                if (gv.WithPOS)
                {
                    // Each tagged target word keeps only the text before its last POSSep. Math.Max
                    // keeps Substring valid when POSSep is absent, and such a word becomes the
                    // empty string.
                    for (int j = 0; j < tarWords.Length; j++)
                    {
                        tarWords[j] = tarWords[j].Substring(0, Math.Max(0, tarWords[j].LastIndexOf(gv.POSSep)));
                    }
                }

                bool[] srcAligned = new bool[srcWords.Length];
                bool[] tarAligned = new bool[tarWords.Length];
                foreach (string link in links)
                {
                    string[] sep = link.Split('-');
                    int i, j;
                    // A link 'i-j' indexes the source words with i and the target words with j.
                    // Malformed or out-of-range links are skipped and mark no word as aligned.
                    if (sep.Length != 2 || !int.TryParse(sep[0], out i) || !int.TryParse(sep[1], out j)
                        || i < 0 || i >= srcWords.Length || j < 0 || j >= tarWords.Length)
                    {
                        continue;
                    }
                    AddCount(countC2E, srcWords[i], tarWords[j]);
                    AddCount(countE2C, tarWords[j], srcWords[i]);
                    srcAligned[i] = true;
                    tarAligned[j] = true;
                }

                // An unaligned source word c adds c->NULL in C2E and NULL->c in E2C. An unaligned
                // target word e adds NULL->e in C2E and e->NULL in E2C. These supply the 'NULL TAB
                // word' entries that PhrRuleProbEstimate looks up for unaligned phrase words.
                if (gv.To_Consider_LEX_NULL_Translation > 0)
                {
                    for (int i = 0; i < srcWords.Length; i++)
                    {
                        if (!srcAligned[i])
                        {
                            AddCount(countC2E, srcWords[i], gv.SYMBOL_NULL);
                            AddCount(countE2C, gv.SYMBOL_NULL, srcWords[i]);
                        }
                    }
                    for (int j = 0; j < tarWords.Length; j++)
                    {
                        if (!tarAligned[j])
                        {
                            AddCount(countC2E, gv.SYMBOL_NULL, tarWords[j]);
                            AddCount(countE2C, tarWords[j], gv.SYMBOL_NULL);
                        }
                    }
                }
            }
            srcReader.Close();
            tarReader.Close();
            alignReader.Close();

            WriteTable(countC2E, gv.wordTransTableC2E);
            WriteTable(countE2C, gv.wordTransTableE2C);

            DateTime t2 = DateTime.Now;
            Console.Error.WriteLine("\tTime cost for word translation probability estimating is : {0}", (t2 - t1).ToString());
        }

        private static void AddCount(Dictionary<string, Dictionary<string, int>> counts, string given, string word)
        {
            Dictionary<string, int> row;
            if (!counts.TryGetValue(given, out row))
            {
                row = new Dictionary<string, int>();
                counts[given] = row;
            }
            int n;
            // TryGetValue leaves n at 0 for a new word, so the first count stored is 1.
            row.TryGetValue(word, out n);
            row[word] = n + 1;
        }

        private void WriteTable(Dictionary<string, Dictionary<string, int>> counts, string outFile)
        {
            // Givens and words are sorted ordinally, so the output order does not depend on
            // dictionary order.
            List<string> givens = new List<string>(counts.Keys);
            givens.Sort(StringComparer.Ordinal);
            FileWriter writer = new FileWriter(outFile, false, gv.defaultEncoding);
            foreach (string given in givens)
            {
                Dictionary<string, int> row = counts[given];
                int total = 0;
                foreach (int n in row.Values)
                {
                    total += n;
                }
                List<string> words = new List<string>(row.Keys);
                words.Sort(StringComparer.Ordinal);
                foreach (string word in words)
                {
                    // Each value is the word's count over its row total. Example: row c with e1
                    // counted 3 times and e2 once has total 4 and writes 0.75 and 0.25.
                    writer.WriteLine(given + gv.PhraseSeperator + word + gv.PhraseSeperator + ((float)row[word] / total).ToString());
                }
            }
            writer.Close();
        }
    }
}
