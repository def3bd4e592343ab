/*
 * Turns each sentence pair of a word-aligned parallel corpus into hierarchical rules, streaming
 * the source, target and alignment files in lockstep. For each line, ParallelExtractRules fills an
 * AlignmentMatrixInRule and hands it to ExtractFromSentence. ExtractFromSentence asks
 * InitialPhrasePairs for the consistent phrase pairs and nests them one or two levels deep.
 * WriteRule then renders each nesting through RuleSide and writes one line to each direction's
 * file. Both output files are closed before they are sorted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BelviNex;

namespace ElnoRo
{
    /// <summary>
    /// Extracts hierarchical rules from a word-aligned parallel corpus: within each consistent initial phrase pair
    /// (at most MaximumPhraseLen words a side) one or two smaller phrase pairs are replaced by the placeholders
    /// [x1] and [x2]; the two gaps may not be adjacent on the source side and a rule's source side holds at most
    /// MaximumTokenNum tokens. Rules are written like extracted phrase pairs ("src TAB tar TAB alignment") to
    /// PhraseC2EFile and, reversed, to PhraseE2CFile, each also sorted into its ".sorted" file.
    /// </summary>
    class RuleExtraction
    {
        private GV gv;

        public RuleExtraction(GV _gv)
        {
            gv = _gv;
        }

        /// <summary>
        /// Reading stops as soon as any one of the three files runs out, so extra lines in the
        /// longer files are ignored.
        /// </summary>
        public void ParallelExtractRules(string srcFile, string tarFile, string alignFile)
        {
            DateTime start = DateTime.Now;
            Console.Error.WriteLine("Hierarchical rule extracting ...");

            StreamReader srcReader = new StreamReader(srcFile, FileEncoding.GetFileEncoding(srcFile, gv.defaultEncoding));
            StreamReader tarReader = new StreamReader(tarFile, FileEncoding.GetFileEncoding(tarFile, gv.defaultEncoding));
            StreamReader alignReader = new StreamReader(alignFile, FileEncoding.GetFileEncoding(alignFile, gv.defaultEncoding));
            FileWriter c2eWriter = new FileWriter(gv.PhraseC2EFile, false, gv.defaultEncoding);
            FileWriter e2cWriter = new FileWriter(gv.PhraseE2CFile, false, gv.defaultEncoding);

            int counter = 0;
            // Line k of each file is taken as the same sentence pair.
            while (!srcReader.EndOfStream && !tarReader.EndOfStream && !alignReader.EndOfStream)
            {
                string[] srcWords = srcReader.ReadLine().Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);
                string[] tarWords = tarReader.ReadLine().Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);
                string alignment = alignReader.ReadLine();
                // Any exception for this sentence pair, such as a malformed alignment line or a
                // link without '-', is caught here. The rules already written for that pair stay
                // in the files, and extraction moves on to the next line.
                try
                {
                    AlignmentMatrixInRule am = new AlignmentMatrixInRule(srcWords.Length, tarWords.Length);
                    am.FillMatrix_Aligntable(alignment);
                    ExtractFromSentence(am, srcWords, tarWords, c2eWriter, e2cWriter);
                }
                catch
                {
                    Console.Error.WriteLine("Note: #Sentences of {0} encounter a error format!", counter);
                }
                // The counter is incremented whether or not the line failed, so the note above
                // reports the 0-based line index.
                counter++;
            }
            srcReader.Close();
            tarReader.Close();
            alignReader.Close();
            // The writers are closed before Sort reads their files.
            c2eWriter.Close();
            e2cWriter.Close();

            Sort sorter = new Sort(gv);
            sorter.sort(gv.PhraseC2EFile, gv.PhraseC2EFile + ".sorted");
            sorter.sort(gv.PhraseE2CFile, gv.PhraseE2CFile + ".sorted");

            DateTime end = DateTime.Now;
            Console.Error.WriteLine("\tTime cost for rule extraction is : {0}", (end - start).ToString());
        }

        /// <summary>
        /// Rows of the matrix index source words and columns index target words, as
        /// InitialPhrasePairs reads them. Every rule is an initial pair pp1 with one gap (pp2) or
        /// two gaps (pp2, pp3), all taken from the same initial list.
        /// </summary>
        private void ExtractFromSentence(AlignmentMatrixInRule am, string[] srcWords, string[] tarWords, FileWriter c2eWriter, FileWriter e2cWriter)
        {
            List<PhrasePair> initial = InitialPhrasePairs(am);
            foreach (PhrasePair pp1 in initial)
            {
                int len1 = pp1.sei - pp1.ssi + 1;
                foreach (PhrasePair pp2 in initial)
                {
                    // Each source span yields at most one initial pair, so a matching source span
                    // can only be pp1 itself, which would leave a rule made of nothing but a
                    // placeholder.
                    if (!Inside(pp2, pp1) || (pp2.ssi == pp1.ssi && pp2.sei == pp1.sei))
                    {
                        continue;
                    }
                    int len2 = pp2.sei - pp2.ssi + 1;
                    // A rule's source token count is the words left outside the gap plus one
                    // placeholder. For example, a 6-word pp1 with a 2-word gap gives 6 - 2 + 1 = 5
                    // tokens.
                    if (len1 - len2 + 1 <= gv.MaximumTokenNum)
                    {
                        WriteRule(am.GetAlignStr_Src(pp1, pp2), srcWords, tarWords, pp1, pp2, null, c2eWriter, e2cWriter);
                    }
                    foreach (PhrasePair pp3 in initial)
                    {
                        int len3 = pp3.sei - pp3.ssi + 1;
                        // The test pp3.ssi > pp2.sei + 1 puts pp3 after pp2 on the source side
                        // with at least one word between them. This keeps the two gaps ordered and
                        // non-adjacent, and each pair of gaps is produced only once. The token
                        // count allows for two placeholders: for example, 6 - 2 - 1 + 2 = 5.
                        if (Inside(pp3, pp1) && pp3.ssi > pp2.sei + 1 && len1 - len2 - len3 + 2 <= gv.MaximumTokenNum)
                        {
                            WriteRule(am.GetAlignStr_Src(pp1, pp2, pp3), srcWords, tarWords, pp1, pp2, pp3, c2eWriter, e2cWriter);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tight phrase pairs consistent with the alignment, at most MaximumPhraseLen words a side.
        /// </summary>
        private List<PhrasePair> InitialPhrasePairs(AlignmentMatrixInRule am)
        {
            List<PhrasePair> pairs = new List<PhrasePair>();
            // Spans run from 1 up to MaximumPhraseLen source words. With a limit of 3, the spans
            // starting at word 0 are [0,0], [0,1] and [0,2].
            for (int ssi = 0; ssi < am.rowNum; ssi++)
            {
                for (int sei = ssi; sei < am.rowNum && sei - ssi < gv.MaximumPhraseLen; sei++)
                {
                    // tsi and tei start out of range so that the first link found sets both. If no
                    // link is found, tei stays at -1.
                    int tsi = am.colNum, tei = -1;
                    for (int i = ssi; i <= sei; i++)
                        for (int j = 0; j < am.colNum; j++)
                            if (am.matrix[i, j])
                            {
                                tsi = Math.Min(tsi, j);
                                tei = Math.Max(tei, j);
                            }
                    // A candidate is rejected if it has no links, if its target span is wider than
                    // MaximumPhraseLen (tei - tsi >= limit), or if either end word fails
                    // IsSrcAligned.
                    if (tei < 0 || tei - tsi >= gv.MaximumPhraseLen || !am.IsSrcAligned(ssi) || !am.IsSrcAligned(sei))
                    {
                        continue;
                    }
                    bool consistent = true;
                    // The pair is consistent only if no target column in [tsi, tei] is linked to a
                    // source word outside [ssi, sei].
                    for (int j = tsi; j <= tei && consistent; j++)
                        for (int i = 0; i < am.rowNum; i++)
                            if (am.matrix[i, j] && (i < ssi || i > sei))
                            {
                                consistent = false;
                                break;
                            }
                    if (consistent)
                    {
                        pairs.Add(new PhrasePair(ssi, sei, tsi, tei));
                    }
                }
            }
            return pairs;
        }

        private static bool Inside(PhrasePair inner, PhrasePair outer)
        {
            return inner.ssi >= outer.ssi && inner.sei <= outer.sei && inner.tsi >= outer.tsi && inner.tei <= outer.tei;
        }

        private void WriteRule(string alignStr, string[] srcWords, string[] tarWords, PhrasePair pp1, PhrasePair pp2, PhrasePair pp3,
            FileWriter c2eWriter, FileWriter e2cWriter)
        {
            string src = RuleSide(srcWords, pp1.ssi, pp1.sei, pp2.ssi, pp2.sei, pp3 == null ? -1 : pp3.ssi, pp3 == null ? -1 : pp3.sei);
            string tar = RuleSide(tarWords, pp1.tsi, pp1.tei, pp2.tsi, pp2.tei, pp3 == null ? -1 : pp3.tsi, pp3 == null ? -1 : pp3.tei);
            StringBuilder c2eAlign = new StringBuilder();
            StringBuilder e2cAlign = new StringBuilder();
            // Each link "a-b" is copied as is for the source-to-target line and swapped for the
            // reverse line, so "0-1 2-0" becomes "1-0 0-2".
            foreach (string link in alignStr.Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] sep = link.Split('-');
                c2eAlign.AppendFormat("{0}-{1} ", sep[0], sep[1]);
                e2cAlign.AppendFormat("{0}-{1} ", sep[1], sep[0]);
            }
            c2eWriter.WriteLine(src + gv.PhraseSeperator + tar + gv.PhraseSeperator + c2eAlign);
            // The reverse file gets the same rule with the sides swapped, and its links are
            // swapped to match.
            e2cWriter.WriteLine(tar + gv.PhraseSeperator + src + gv.PhraseSeperator + e2cAlign);
        }

        /// <summary>
        /// The words of [start, end] with the gap [gap1Start, gap1End] as the first placeholder and
        /// [gap2Start, gap2End] (if any) as the second one.
        /// </summary>
        private string RuleSide(string[] words, int start, int end, int gap1Start, int gap1End, int gap2Start, int gap2End)
        {
            StringBuilder sb = new StringBuilder();
            // A gap's span is collapsed into its placeholder by jumping i to the gap's end. Every
            // token, the last included, is followed by one space.
            for (int i = start; i <= end; i++)
            {
                // On the target side the two gaps may appear in either order, so the output can
                // read "[x2] ... [x1]". This is how a rule records reordering. When there is no
                // second gap, gap2Start is -1 and never equals i.
                if (i == gap1Start)
                {
                    sb.AppendFormat("{0} ", gv.FirstPlaceHolder);
                    i = gap1End;
                }
                else if (i == gap2Start)
                {
                    sb.AppendFormat("{0} ", gv.SecondPlaceHolder);
                    i = gap2End;
                }
                else
                {
                    sb.AppendFormat("{0} ", words[i]);
                }
            }
            return sb.ToString();
        }
    }
}
