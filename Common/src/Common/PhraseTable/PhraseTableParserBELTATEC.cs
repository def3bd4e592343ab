/*
 * Converts word-alignment files in which each record is three lines (an alignment info line, the
 * source sentence, and a target line of words each followed by a "({ ... })" group of 1-based
 * source positions) into three parallel output files of source text, target words and
 * "source-target" 0-based link pairs. Redmond2BeltatecWA opens the writers and feeds one file, or
 * each file named in a ".list" file, to Redmond2BeltatecWA_sub, which parses record by record.
 * Links are either the unmarked (bidirectional) ones, or, when gv.UseBeltatecAlignMerge is set, a
 * merge of the forward and backward links built by GetBeltatecAlign and IG.
 */
using System;

using System.IO;
using System.Text;

namespace BelviNex
{
    internal class ParseRedmondWA
    {
        private GV gv;
        public ParseRedmondWA(GV _gv)
        {
            gv = _gv;
        }

        /// <summary>
        /// The input must hold whole three-line records. A record is written only when the merged
        /// string splits into exactly three non-empty parts, so a record with no links, or with no
        /// target words, is dropped from all three outputs and the outputs stay line-aligned.
        /// </summary>
        public void Redmond2BeltatecWA_sub(
                    System.IO.StreamReader sr,
                    FileWriter wS, FileWriter wT, FileWriter wA
                    )
        {
            while (!sr.EndOfStream)
            {
                    string alignInfo = sr.ReadLine().Trim();
                    string wb = sr.ReadLine().Trim();
                    string tb = sr.ReadLine().Trim();

                    // alignInfo is passed along, but only the source and target lines shape the
                    // result.
                    string mergedAlign = ParseRedmondWordAlignFormat(alignInfo, wb, tb);
                    string[] items = mergedAlign.Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.RemoveEmptyEntries);
                    if (items.Length == 3)
                    {
                        wS.WriteLine(items[0]);
                        wT.WriteLine(items[1]);
                        wA.WriteLine(items[2]);
                    }
                
            }
        }

        /// <summary>
        /// When redmonWAFile ends in ".list", each of its lines names an input file, and all
        /// records from all of them go into the same three outputs in list order.
        /// </summary>
        public void Redmond2BeltatecWA(string redmonWAFile, string outSrcFile, string outTrgFile, string ourAlignFile)
        {
            DateTime dtStart = DateTime.Now;

            FileWriter wSrc = new FileWriter(outSrcFile, false, gv.defaultEncoding);
            FileWriter wTrg = new FileWriter(outTrgFile, false, gv.defaultEncoding);
            FileWriter wAlign = new FileWriter(ourAlignFile, false, gv.defaultEncoding);

            StreamReader sr;
            if (redmonWAFile.EndsWith(".list"))
            {
                foreach (string wafile in Common.IO.FileEnum.GetLines(redmonWAFile))
                {
                    Console.WriteLine("Converting {0}", wafile);
                    sr = Common.IO.GZHelper.OpenReaderMaybeGZDetectEncoding(wafile, Encoding.UTF8);
                    Redmond2BeltatecWA_sub(sr, wSrc, wTrg, wAlign);
                }
            }
            else
            {
                Console.WriteLine("Converting {0}", redmonWAFile);
                sr = Common.IO.GZHelper.OpenReaderMaybeGZDetectEncoding(redmonWAFile, Encoding.UTF8);
                Redmond2BeltatecWA_sub(sr, wSrc, wTrg, wAlign);
            }

            wSrc.Close();
            wTrg.Close();
            wAlign.Close();

            DateTime dtEnd = DateTime.Now;
            // Elapsed wall-clock time goes to standard error, not standard output.
            Console.Error.WriteLine("\tTime cost for WA format conversion = {0}", (dtEnd - dtStart).ToString());
        }

        
        /// <summary>
        /// Inside a "({ ... })" group, numbers before the first "/" are Bidi, numbers after it are
        /// Forward, and numbers after the second "/" are Backward.
        /// </summary>
        private enum AssociationType
        {
            Bidi,
            Forward,
            Backward
        }

        /// <summary>
        /// Walks the target tokens one group at a time. For "NULL ({ }) the ({ 1 }) cat ({ 2 / 2
        /// })", the words are "the cat", Bidi holds "0-0 1-1", and Forward holds "1-1". The result
        /// is source, separator, target words, separator, links.
        /// </summary>
        private string ParseRedmondWordAlignFormat(string alignInfo, string source, string target)
        {
            string[] srcArray = source.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            string[] trgArray = target.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

            string srctemp = source;
            string trgtemp = "";

            string alignForward = "";
            string alignBackward = "";
            string alignBidi = "";
            string merged_alignment_InGZ = "";
            // Starting at -1 makes the leading group (token 0, taken as the empty word) produce no
            // links, because every append requires targetExistCount >= 0. The first real word then
            // gets index 0.
            int targetExistCount = -1;
            for (int i = 0; i < trgArray.Length; i++)
            {
                if (i > 0)
                {
                    targetExistCount++;
                    trgtemp = trgtemp + trgArray[i] + " ";
                }

                // Skips the word and its "({" token so that i lands on the first number or on
                // "})". When the while loop stops on "})", the for loop's i++ moves on to the next
                // word.
                i++; i++;
                AssociationType assType = AssociationType.Bidi;

                while (trgArray[i] != "})")
                {
                    if (trgArray[i] == "/")
                    {
                        if (assType == AssociationType.Bidi)
                        {
                            assType = AssociationType.Forward;
                        }
                        else if (assType == AssociationType.Forward)
                        {
                            assType = AssociationType.Backward;
                        }
                        i++;
                    }
                    else
                    {

                        if (assType == AssociationType.Bidi && targetExistCount >= 0)
                        {
                            // Source positions in the input are 1-based, so 1 is subtracted. The
                            // target side uses the running word index.
                            alignBidi += (Int32.Parse(trgArray[i]) - 1).ToString() + "-" + targetExistCount.ToString() + " ";
                        }
                        if (assType == AssociationType.Forward && targetExistCount >= 0)
                        {
                            alignForward += (Int32.Parse(trgArray[i]) - 1).ToString() + "-" + targetExistCount.ToString() + " ";
                        }
                        if (assType == AssociationType.Backward && targetExistCount >= 0)
                        {
                            alignBackward += (Int32.Parse(trgArray[i]) - 1).ToString() + "-" + targetExistCount.ToString() + " ";
                        }
                        i++;
                    }
                }
            }            

            string merged_alignment = srctemp.Trim() + gv.PhraseSeperator + trgtemp.Trim() + gv.PhraseSeperator;
            
            if (gv.UseBeltatecAlignMerge)
            {
                // The lengths passed are the source word count and the target token count,
                // brackets included.
                merged_alignment_InGZ = GetBeltatecAlign(srcArray.Length, trgArray.Length, alignForward, alignBackward);
                merged_alignment = merged_alignment + merged_alignment_InGZ + "";
            }

            else
            {
                merged_alignment = merged_alignment + alignBidi.Trim() + "";
            }

            return merged_alignment;
        }

        private string GetBeltatecAlign(int srcLen, int trgLen, string forAlignStr, string backAlignStr)
        {
            // Forward pairs arrive as "s-t" but are stored at [t, s]. Backward pairs are stored at
            // [s, t], so IG reads each matrix with its own index order.
            AlignmentMatrix tempAMC2E = new AlignmentMatrix(trgLen, srcLen);
            string[] forAlignArray = forAlignStr.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string pair in forAlignArray)
            {
                int pos = pair.IndexOf('-');
                if (pos > 0)
                {
                    // A pair that fails to parse or to store is skipped silently, and the
                    // remaining pairs are still loaded.
                    try
                    {
                        tempAMC2E[Int32.Parse(pair.Substring(pos + 1)), Int32.Parse(pair.Substring(0, pos))] = true;
                    }
                    catch { }
                }
            }
            AlignmentMatrix tempAME2C = new AlignmentMatrix(srcLen, trgLen);
            string[] backAlignArray = backAlignStr.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);     // Create a temp alignment of the source and target
            foreach (string pair in backAlignArray)
            {
                int pos = pair.IndexOf('-');
                if (pos > 0)
                {
                    try
                    {
                        tempAME2C[Int32.Parse(pair.Substring(0, pos)), Int32.Parse(pair.Substring(pos + 1))] = true;
                    }
                    catch { }
                }
            }
            // Our approximation of IBM 3 is to take the intersection of source-target and target-source.
            AlignmentMatrix newAlignment = IG(tempAMC2E, tempAME2C);
            string mergedAlignment = "";                                                        // final resulting alignment

            // Output is ordered by target index, then by source index, and each link is written as
            // "source-target".
            for (int column = 0; column < newAlignment.tLength; column++)
            {
                for (int row = 0; row < newAlignment.sLength; row++)
                {
                    if (newAlignment[column, row] == true)
                    {
                        mergedAlignment += row + "-" + column + " ";
                    }
                }
            }
            return (mergedAlignment.Trim());

        }

        // The IG is an intersection starting alignment
        private AlignmentMatrix IG(AlignmentMatrix tempAMC2E, AlignmentMatrix tempAME2C)
        {
            // Starts from links present in both directions, then repeatedly adds links found in
            // either direction. A link is added if its target and source are both still unlinked,
            // or if it neighbours an existing link while ExistAlignHavingHVNeighbors is false.
            // Because && binds tighter than ||, the first test alone is enough.
            int target = tempAMC2E.tLength;
            int source = tempAMC2E.sLength;
            AlignmentMatrix newAlignment = new AlignmentMatrix(target, source);
            for (int j = 0; j < target; j++)
            {
                for (int i = 0; i < source; i++)
                {
                    if (tempAMC2E[j, i] && tempAME2C[i, j])
                    {
                        newAlignment[j, i] = true;
                    }
                    else
                    {
                        newAlignment[j, i] = false;
                    }
                }
            }
            bool addedNew;
            // A cell added earlier in a pass changes the tests for later cells in the same pass,
            // so scan order affects the result. The loop ends because cells are only ever set, and
            // there are at most target × source of them.
            do
            {
                addedNew = false;
                for (int j = 0; j < target; j++)
                {
                    for (int i = 0; i < source; i++)
                    {
                        if (!newAlignment[j, i])
                        {
                            if (tempAMC2E[j, i] || tempAME2C[i, j])
                            {
                                if (newAlignment.NeitherJNorIHaveAlign(j, i) || newAlignment.AijHasNeighbor(j, i) && !newAlignment.ExistAlignHavingHVNeighbors(j, i))
                                {
                                    newAlignment[j, i] = true;
                                    addedNew = true;
                                }
                            }
                        }
                    }
                }
            } while (addedNew);
            return newAlignment;
        }

    }
}
