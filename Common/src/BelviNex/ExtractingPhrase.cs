/*
 * Builds two-direction phrase-pair tables from a word-aligned parallel corpus whose source, target
 * and alignment files match line by line. ParallelExtractPhraseTable either runs ExtractFromCorpus
 * once, or splits the inputs into gv.NumThread parts and runs it on each part through AsyncDecode,
 * then merges the per-part results into files ending in ".sorted". ExtractFromCorpus parses each
 * alignment line into an AlignmentMatrix and collects C2E and E2C pair lines through
 * ExtractFromSentence and, when enabled, ExtractNullPhrTranslation. Whenever the collected size
 * passes a limit, it spills them as ordinally sorted, GUID-named chunk files.
 * Sort.MergeSortedFiles then combines the chunks, and the chunks are deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace BelviNex
{
    /// <summary>
    /// After construction the instance holds only the spill threshold and gv. All per-corpus
    /// buffers are locals of ExtractFromCorpus, so one instance can serve several AsyncDecode calls
    /// at the same time.
    /// </summary>
    class ExtractingPhrase
    {
        /// <summary>
        /// This is a per-thread share of gv.WinSortMemoryBufferSize. ExtractFromCorpus spills its
        /// buffers once the collected character count exceeds twice this value.
        /// </summary>
        private ulong _memSizeForSort;
        private GV gv;

        public ExtractingPhrase(GV _gv)
        {
            gv = _gv;
            // This is integer division: a buffer of 1000 with 3 threads gives 333. Each concurrent
            // ExtractFromCorpus run keeps its own buffers and compares them against this one
            // share.
            _memSizeForSort = gv.WinSortMemoryBufferSize / (ulong)gv.NumThread;
        }

        /// <summary>
        /// Extract phrases prefix tree from multi parallel corpus with given alignment information
        /// Corpus files are line by line matched                 
        /// </summary>
        /// <param name="srcF">reference corpus file</param>
        /// <param name="trgF">translated corpus file</param>
        /// <param name="aliFile">alignment table for corpus pair</param>
        /// <param name="outC2EFile">the output file of translating phrase prefix tree</param>
        /// <param name="outE2cFile">the output file of transated phrase prefix tree</param>
        public void ExtractFromCorpus(string srcF, string trgF, string aliFile, string outC2EFile, string outE2cFile)
        {
            DateTime start = DateTime.Now;

            // The three readers advance together, one line each per iteration, so line n of the
            // alignment file describes line n of both text files.
            StreamReader tr_aliF = new StreamReader(aliFile, this.gv.defaultEncoding);
            StreamReader ref_txtFile = new StreamReader(srcF, this.gv.defaultEncoding);
            StreamReader translation_txtFile = new StreamReader(trgF, this.gv.defaultEncoding);

            // These hold the names of the GUID chunk files written so far, one list per direction.
            // At the end the chunks are merged into the output files and deleted.
            List<string> unionC2EPhrTableFiles = new List<string>();
            List<string> unionE2CPhrTableFiles = new List<string>();

            int counter = 0;

            // These hold pair lines awaiting the next spill. numCollectedBytes sums the string
            // lengths of the C2E lines only (characters, not encoded bytes) and serves as the size
            // estimate for both lists.
            List<string> phrPairC2EList = new List<string>();
            List<string> phrPairE2CList = new List<string>();
            ulong numCollectedBytes = 0;

            Console.Error.WriteLine("Phrase Extracting ...");
            // The loop stops as soon as any of the three files runs out, so extra lines in a
            // longer file are ignored.
            while (!tr_aliF.EndOfStream && !ref_txtFile.EndOfStream && !translation_txtFile.EndOfStream)
            {
                try
                {
                    string info = tr_aliF.ReadLine();
                    string ref_sent = ref_txtFile.ReadLine();
                    string trans_sent = translation_txtFile.ReadLine();

                    // Tokens are split on single spaces with empty entries dropped, so runs of
                    // spaces and leading or trailing whitespace never produce empty words.
                    string[] trTokens = trans_sent.Trim().Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    string[] infoTokens = info.Trim().Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    string[] refTokens = ref_sent.Trim().Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    // An empty or blank alignment line skips the sentence without extracting
                    // anything, though counter still advances.
                    if (infoTokens.Length != 0 && !string.IsNullOrEmpty(infoTokens[0]))
                    {
                        try
                        {
                            // The matrix is sized target by source, and every access in this class
                            // indexes it as [target, source].
                            AlignmentMatrix aCollection = new AlignmentMatrix(trTokens.Length, refTokens.Length);
                            string[] sep;
                            foreach (string str in infoTokens)
                            {
                                // Each token has the form 'sourceIndex-targetIndex'; for '2-5' the
                                // cell [5, 2] is set. A token without '-' or with a non-number
                                // throws and lands in the catch below, which drops the whole
                                // sentence.
                                sep = str.Split(new char[] { '-' });
                                aCollection[int.Parse(sep[1]), int.Parse(sep[0])] = true;
                            }

                            //Extract phrases from a word alignment matrix
                            ExtractFromSentence(aCollection, refTokens, trTokens, ref numCollectedBytes, ref phrPairC2EList, ref phrPairE2CList);

                            // Null pairs are built after ExtractFromSentence. Under gv.WithPOS
                            // that call has already stripped the tags out of trTokens in place, so
                            // the null pairs see bare target words.
                            if (gv.To_Consider_Phr_NULL_Translation > 0)
                            {//Extract phrases to NULL translations
                                ExtractNullPhrTranslation(aCollection, refTokens, trTokens, ref numCollectedBytes, ref phrPairC2EList, ref phrPairE2CList);
                            }

                            // Spill rule: with a share of 250000, a spill happens once more than
                            // 500000 characters of C2E lines are buffered. Both lists are written
                            // at the same moment, so each chunk pair covers exactly the same
                            // sentences.
                            if (numCollectedBytes > _memSizeForSort * 2)
                            {
                                // GUID names keep the chunk files of concurrent threads from
                                // colliding. They are relative paths, so they are created in the
                                // current working directory.
                                string unionC2EPhr = Guid.NewGuid().ToString();
                                string unionE2CPhr = Guid.NewGuid().ToString();

                                unionC2EPhrTableFiles.Add(unionC2EPhr);
                                unionE2CPhrTableFiles.Add(unionE2CPhr);

                                //We first sort the collected bytes based on the reference side of each alignment matrix
                                phrPairC2EList.Sort(StringComparer.Ordinal);
                                // The list was sorted ordinally just above, so each chunk file is
                                // written in ordinal order, the same order used for every other
                                // chunk.
                                FileWriter c2eTableWriter = new FileWriter(unionC2EPhr, false, this.gv.defaultEncoding);
                                for (int j = 0; j < phrPairC2EList.Count; j++)
                                {
                                    c2eTableWriter.WriteLine(phrPairC2EList[j]);
                                }
                                c2eTableWriter.Close();

                                //Then we sort the collected bytes based on the transaltion side of each alignment matrix
                                phrPairE2CList.Sort(StringComparer.Ordinal);
                                FileWriter e2cTableWriter = new FileWriter(unionE2CPhr, false, this.gv.defaultEncoding);
                                for (int j = 0; j < phrPairE2CList.Count; j++)
                                {
                                    e2cTableWriter.WriteLine(phrPairE2CList[j]);
                                }
                                e2cTableWriter.Close();
                                // Resetting the counter and both lists starts the next chunk.
                                // Without it, every later sentence would spill the same lines
                                // again.
                                numCollectedBytes = 0;
                                phrPairC2EList.Clear();
                                phrPairE2CList.Clear();
                            }
                        }
                        catch
                        {
                            // Only this sentence is skipped; reading continues with the next line
                            // and counter still advances.
                            Console.Error.WriteLine("Note: #Sentences of {0} encounter a error format!", counter);
                        }
                    }
                }
                catch
                {
                    // Any failure reading or splitting a line ends the method at once, so the
                    // final spill and merge below are not reached.
                    Console.Error.WriteLine("No. {0} sentences read error!!!", counter);
                    return;
                }

                counter++;
                // Progress goes to stderr every gv.ShowUnit * 100 sentences, and the trailing \r
                // rewrites the same console line.
                if (counter % (gv.ShowUnit * 100) == 0)
                {
                    Console.Error.Write("\t{0} sentences have been processed.\r", counter);
                }

            }//while


            {
                // This flushes whatever the last sentences left in the buffers as one final chunk
                // pair. If nothing was ever collected, no chunk exists and MergeSortedFiles
                // receives empty lists.
                if (numCollectedBytes > 0)
                {
                    string unionC2EPhr = Guid.NewGuid().ToString();
                    string unionE2CPhr = Guid.NewGuid().ToString();

                    unionC2EPhrTableFiles.Add(unionC2EPhr);
                    unionE2CPhrTableFiles.Add(unionE2CPhr);

                    phrPairC2EList.Sort(StringComparer.Ordinal);
                    FileWriter c2eTableWriter = new FileWriter(unionC2EPhr, false, this.gv.defaultEncoding);
                    for (int j = 0; j < phrPairC2EList.Count; j++)
                    {
                        c2eTableWriter.WriteLine(phrPairC2EList[j]);
                    }
                    c2eTableWriter.Close();

                    phrPairE2CList.Sort(StringComparer.Ordinal);
                    FileWriter e2cTableWriter = new FileWriter(unionE2CPhr, false, this.gv.defaultEncoding);
                    for (int j = 0; j < phrPairE2CList.Count; j++)
                    {
                        e2cTableWriter.WriteLine(phrPairE2CList[j]);
                    }
                    e2cTableWriter.Close();
                    numCollectedBytes = 0;
                    phrPairC2EList.Clear();
                    phrPairE2CList.Clear();
                }
                // The readers are closed only after the loop; each chunk writer was already closed
                // as soon as its file was written.
                tr_aliF.Close();
                ref_txtFile.Close();
                translation_txtFile.Close();

                Sort s = new Sort(this.gv);
                // Each direction's chunks are merged into that direction's output file. The GUID
                // chunks are deleted only after both merges.
                s.MergeSortedFiles(unionC2EPhrTableFiles, outC2EFile);
                s.MergeSortedFiles(unionE2CPhrTableFiles, outE2cFile);
                for (int j = 0; j < unionC2EPhrTableFiles.Count; j++) File.Delete(unionC2EPhrTableFiles[j]);
                for (int j = 0; j < unionE2CPhrTableFiles.Count; j++) File.Delete(unionE2CPhrTableFiles[j]);
            }
            DateTime end = DateTime.Now;
            Console.Error.WriteLine("\tTime cost for phrase extraction is : {0}", (end - start).ToString());
        }

        /// <summary>
        /// Extract phrases from a word alighment matrix and
        /// collect the phrase pairs into the lists to be sorted
        /// </summary>
        private void ExtractFromSentence(AlignmentMatrix aMx, string[] srcWords, string[] tarWords, ref ulong numCollectedBytes,
            ref List<string> ceList4sort, ref List<string> ecList4sort)
        {
            // With gv.WithPOS each target token is word, POSSep, tag, split at the last separator:
            // with POSSep '/', 'bank/NN' gives tag 'NN' and tarWords[i] becomes 'bank'. The
            // caller's array is changed in place. A token without the separator makes Substring
            // throw, and the caller reports it as a format error.
            string[] tarPOS = null;
            if (this.gv.WithPOS)
            {
                tarPOS = new string[tarWords.Length];
                for (int i = 0; i < tarWords.Length; i++)
                {
                    int lastPOS_Sep_Pos = tarWords[i].LastIndexOf(this.gv.POSSep);
                    tarPOS[i] = tarWords[i].Substring(lastPOS_Sep_Pos + 1, tarWords[i].Length - lastPOS_Sep_Pos - 1);
                    tarWords[i] = tarWords[i].Substring(0, lastPOS_Sep_Pos);
                }
            }

            // This holds the distinct target positions aligned to the current source span and is
            // cleared for each span.
            List<int> alignedSrcWordList = new List<int>();
            StringBuilder stringBuilder = new StringBuilder();
            StringBuilder sb2E2C = new StringBuilder();
            int srcLen = srcWords.Length;
            int tarLen = tarWords.Length;

            // Every source span [currSrcPhrStartPos, currSrcPhrEndPos) of up to gv.MaxLenSrcPhr
            // words is tried. For each span consistent with the alignment, every target span
            // around its aligned block that fits the extension and length limits is emitted.
            for (int currSrcPhrStartPos = 0; currSrcPhrStartPos < srcLen; ++currSrcPhrStartPos)
            {
                int srcRightExtPos = 0;
                int tarLeftExtPos = 0;

                for (int currSrcPhrEndPos = currSrcPhrStartPos + 1;
                    currSrcPhrEndPos <= srcLen && currSrcPhrEndPos <= gv.MaxLenSrcPhr + currSrcPhrStartPos;
                    ++currSrcPhrEndPos)
                {
                    // srcRightExtPos counts consecutive unaligned words at the span's right end.
                    // With MaxSrcRightExt 1, one trailing unaligned word is allowed. A second one
                    // in a row ends the loop for this start, since every longer span would contain
                    // that run too.
                    if (aMx.SourceWordUnaligned(currSrcPhrEndPos - 1))
                    {
                        if (srcRightExtPos == gv.MaxSrcRightExt) break;
                        srcRightExtPos++;
                    }
                    else
                    {
                        srcRightExtPos = 0;
                    }

                    // tarLeftExtPos counts the unaligned source words at the start of the span. It
                    // only grows until an aligned word enters the span, so once it exceeds
                    // gv.MaxSrcLeftExt no longer end could pass either, and the loop breaks.
                    tarLeftExtPos = 0;
                    while (currSrcPhrStartPos + tarLeftExtPos < currSrcPhrEndPos && aMx.SourceWordUnaligned(currSrcPhrStartPos + tarLeftExtPos))
                        tarLeftExtPos++;
                    if (tarLeftExtPos > gv.MaxSrcLeftExt) break;
                    alignedSrcWordList.Clear();

                    // minTPos and unionLen bound the aligned target block as [minTPos, unionLen).
                    // For source words aligned to targets 3 and 5, minTPos is 3 and unionLen is 6.
                    // minTPos starts at tarLen so that any aligned position lowers it.
                    int minTPos = tarLen;
                    int unionLen = 0;
                    for (int currSrcPos = currSrcPhrStartPos; currSrcPos < currSrcPhrEndPos; currSrcPos++)
                    {
                        foreach (int currAlignedTPos in aMx.TargetWordsAlignedTo(currSrcPos))
                        {
                            // The Contains test keeps each target position once when several
                            // source words of the span align to it.
                            if (!alignedSrcWordList.Contains(currAlignedTPos))
                            {
                                alignedSrcWordList.Add(currAlignedTPos);
                                if (currAlignedTPos + 1 > unionLen) unionLen = currAlignedTPos + 1;
                                if (currAlignedTPos < minTPos) minTPos = currAlignedTPos;
                            }
                        }
                    }

                    // A span with no aligned target word yields nothing here. Single unaligned
                    // words are paired with NULL by ExtractNullPhrTranslation instead.
                    if (alignedSrcWordList.Count != 0)
                    {
                        // Consistency check over the target block: a position not aligned to the
                        // span must be wholly unaligned, and a position aligned to the span must
                        // not also align outside it. For source span [0,2), a target 4 that is
                        // also aligned to source 3 rejects the span.
                        bool isCloseInside = true;
                        for (int currTrgPos = minTPos; currTrgPos < unionLen; currTrgPos++)
                        {
                            if (!alignedSrcWordList.Contains(currTrgPos))
                            {
                                if (!aMx.TargetWordUnaligned(currTrgPos)) isCloseInside = false;
                            }
                            else
                            {
                                foreach (int alignedSPos in aMx.SourceWordsAlignedTo(currTrgPos))
                                {
                                    if (alignedSPos < currSrcPhrStartPos || alignedSPos >= currSrcPhrEndPos)
                                    {
                                        isCloseInside = false;
                                        break;
                                    }
                                }
                            }
                            if (!isCloseInside) break;
                        }//for

                        if (isCloseInside)
                        {
                            // The outer loop grows the target span leftward from minTPos over
                            // unaligned words, and the inner loop grows it rightward past unionLen
                            // the same way. Every combination is emitted, within gv.MaxTarLeftExt,
                            // gv.MaxTarRightExt and gv.MaxLenTarPhr. With one unaligned word on
                            // each side and limits of 1, four target spans are emitted for the
                            // same source span.
                            int currTrgLeftPos = minTPos;
                            do
                            {
                                int currTrgRightPos = 0;
                                do
                                {
                                    // The target length is currTrgRightPos + unionLen -
                                    // currTrgLeftPos. Once it is too long, only this rightward
                                    // loop stops; the next left step is still tried.
                                    if (currTrgRightPos + unionLen - currTrgLeftPos > gv.MaxLenTarPhr) break;

                                    stringBuilder = new StringBuilder();
                                    sb2E2C = new StringBuilder();

                                    // The C2E line is the source words, separator, target words,
                                    // separator, then local points 'i-j', with the tags appended
                                    // under WithPOS. For source 'a b' on target 'x y' aligned 0-0
                                    // and 1-1, it reads 'a b ' SEP 'x y ' SEP '0-0 1-1 '.
                                    for (int i = currSrcPhrStartPos; i < currSrcPhrEndPos; i++)
                                        stringBuilder.AppendFormat("{0} ", srcWords[i]);
                                    stringBuilder.Append(this.gv.PhraseSeperator);

                                    for (int i = currTrgLeftPos; i < unionLen + currTrgRightPos; i++)
                                        stringBuilder.AppendFormat("{0} ", tarWords[i]);
                                    stringBuilder.Append(this.gv.PhraseSeperator);

                                    // Points are listed source-major and shifted by both span
                                    // starts, so they do not depend on where the phrase sat in the
                                    // sentence.
                                    for (int i = 0; i < currSrcPhrEndPos - currSrcPhrStartPos; i++)
                                        for (int j = 0; j < unionLen + currTrgRightPos - currTrgLeftPos; j++)
                                            if (aMx[currTrgLeftPos + j, currSrcPhrStartPos + i])
                                                stringBuilder.AppendFormat("{0}-{1} ", i, j);
                                    if (this.gv.WithPOS)
                                    {
                                        stringBuilder.Append(this.gv.PhraseSeperator);
                                        for (int i = currTrgLeftPos; i < unionLen + currTrgRightPos; i++)
                                        {
                                            stringBuilder.AppendFormat("{0} ", tarPOS[i]);
                                        }
                                    }
                                    ceList4sort.Add(stringBuilder.ToString());
                                    // Only the C2E line is counted. The E2C line carries the same
                                    // words and points without the tags, so it is never longer.
                                    numCollectedBytes += (ulong)(ceList4sort[ceList4sort.Count - 1].Length);
                                    // The E2C line swaps the two sides and writes each point as
                                    // 'j-i', while keeping the source-major order of the C2E line.
                                    for (int i = currTrgLeftPos; i < unionLen + currTrgRightPos; i++)
                                        sb2E2C.AppendFormat("{0} ", tarWords[i]);
                                    sb2E2C.Append(this.gv.PhraseSeperator);

                                    for (int i = currSrcPhrStartPos; i < currSrcPhrEndPos; i++)

                                        sb2E2C.AppendFormat("{0} ", srcWords[i]);
                                    sb2E2C.Append(this.gv.PhraseSeperator);

                                    for (int i = 0; i < currSrcPhrEndPos - currSrcPhrStartPos; i++)
                                        for (int j = 0; j < unionLen + currTrgRightPos - currTrgLeftPos; j++)
                                            if (aMx[currTrgLeftPos + j, currSrcPhrStartPos + i])
                                                sb2E2C.AppendFormat("{0}-{1} ", j, i);
                                    ecList4sort.Add(sb2E2C.ToString());
                                    // The right extension stops after gv.MaxTarRightExt words, at
                                    // the sentence end, or at the first aligned word, whichever
                                    // comes first.
                                    if (currTrgRightPos == gv.MaxTarRightExt)
                                        break;
                                    currTrgRightPos++;
                                } while (unionLen + currTrgRightPos <= tarLen && aMx.TargetWordUnaligned(unionLen + currTrgRightPos - 1));
                                // The left extension stops after gv.MaxTarLeftExt words, at index
                                // 0, or at the first aligned word to the left.
                                if (minTPos - currTrgLeftPos == gv.MaxTarLeftExt)
                                    break;
                                currTrgLeftPos--;
                            } while (currTrgLeftPos >= 0 && aMx.TargetWordUnaligned(currTrgLeftPos));//currTrgLeftPos
                        }//if
                    }//if
                }//for currStrEndPos
            }//for currSrcPhrStartPos
        }


        /// <summary>
        /// This runs the same extraction as the list-based overload but writes straight to two
        /// FileWriters, one line per pair, with no POS handling and no size counting. It also cuts
        /// target spans whose source length times target length exceeds 31: 4 source by 8 target
        /// words is 32 and is cut.
        /// </summary>
        private void ExtractFromSentence(AlignmentMatrix aMx, string[] srcWords, string[] tarWords, ref FileWriter sWC2E, ref FileWriter sWE2C)
        {
            List<int> alignedSrcWordList = new List<int>();
            int srcLen = srcWords.Length;
            int tarLen = tarWords.Length;

            for (int currSrcPhrStartPos = 0; currSrcPhrStartPos < srcLen; ++currSrcPhrStartPos)
            {
                int srcRightExtPos = 0;
                int tarLeftExtPos = 0;

                for (int currSrcPhrEndPos = currSrcPhrStartPos + 1;
                    currSrcPhrEndPos <= srcLen && currSrcPhrEndPos <= gv.MaxLenSrcPhr + currSrcPhrStartPos;
                    ++currSrcPhrEndPos)
                {
                    if (aMx.SourceWordUnaligned(currSrcPhrEndPos - 1))
                    {
                        if (srcRightExtPos == gv.MaxSrcRightExt) break;
                        srcRightExtPos++;
                    }
                    else
                    {
                        srcRightExtPos = 0;
                    }

                    tarLeftExtPos = 0;
                    while (currSrcPhrStartPos + tarLeftExtPos < currSrcPhrEndPos && aMx.SourceWordUnaligned(currSrcPhrStartPos + tarLeftExtPos))
                        tarLeftExtPos++;
                    if (tarLeftExtPos > gv.MaxSrcLeftExt) break;
                    alignedSrcWordList.Clear();

                    int minTPos = tarLen;
                    int unionLen = 0;
                    for (int currSrcPos = currSrcPhrStartPos; currSrcPos < currSrcPhrEndPos; currSrcPos++)
                    {
                        foreach (int currAlignedTPos in aMx.TargetWordsAlignedTo(currSrcPos))
                        {
                            if (!alignedSrcWordList.Contains(currAlignedTPos))
                            {
                                alignedSrcWordList.Add(currAlignedTPos);
                                if (currAlignedTPos + 1 > unionLen) unionLen = currAlignedTPos + 1;
                                if (currAlignedTPos < minTPos) minTPos = currAlignedTPos;
                            }
                        }
                    }

                    if (alignedSrcWordList.Count != 0)
                    {
                        bool isCloseInside = true;
                        for (int currTrgPos = minTPos; currTrgPos < unionLen; currTrgPos++)
                        {
                            if (!alignedSrcWordList.Contains(currTrgPos))
                            {
                                if (!aMx.TargetWordUnaligned(currTrgPos)) isCloseInside = false;
                            }
                            else
                            {
                                foreach (int alignedSPos in aMx.SourceWordsAlignedTo(currTrgPos))
                                {
                                    if (alignedSPos < currSrcPhrStartPos || alignedSPos >= currSrcPhrEndPos)
                                    {
                                        isCloseInside = false;
                                        break;
                                    }
                                }
                            }
                            if (!isCloseInside) break;
                        }//for

                        if (isCloseInside)
                        {
                            int currTrgLeftPos = minTPos;
                            do
                            {
                                int currTrgRightPos = 0;
                                do
                                {
                                    // The 31 cap counts the alignment-matrix cells of the
                                    // candidate pair. Like the length cap, it ends only the
                                    // rightward loop.
                                    if (currTrgRightPos + unionLen - currTrgLeftPos > gv.MaxLenTarPhr || (currSrcPhrEndPos - currSrcPhrStartPos) * (unionLen + currTrgRightPos - currTrgLeftPos) > 31) break;

                                    for (int i = currSrcPhrStartPos; i < currSrcPhrEndPos; i++)
                                        sWC2E.Write("{0} ", srcWords[i]);
                                    sWC2E.Write(gv.PhraseSeperator);

                                    for (int i = currTrgLeftPos; i < unionLen + currTrgRightPos; i++)
                                        sWC2E.Write("{0} ", tarWords[i]);
                                    sWC2E.Write(gv.PhraseSeperator);

                                    for (int i = 0; i < currSrcPhrEndPos - currSrcPhrStartPos; i++)
                                        for (int j = 0; j < unionLen + currTrgRightPos - currTrgLeftPos; j++)
                                            if (aMx[currTrgLeftPos + j, currSrcPhrStartPos + i])
                                                sWC2E.Write("{0}-{1} ", i, j);

                                    // The empty WriteLine ends the pair after its points, so each
                                    // pair sits on its own line, as in the list overload.
                                    sWC2E.WriteLine();

                                    for (int i = currTrgLeftPos; i < unionLen + currTrgRightPos; i++)
                                        sWE2C.Write("{0} ", tarWords[i]);
                                    sWE2C.Write(gv.PhraseSeperator);

                                    for (int i = currSrcPhrStartPos; i < currSrcPhrEndPos; i++)
                                        sWE2C.Write("{0} ", srcWords[i]);
                                    sWE2C.Write(gv.PhraseSeperator);

                                    for (int i = 0; i < currSrcPhrEndPos - currSrcPhrStartPos; i++)
                                        for (int j = 0; j < unionLen + currTrgRightPos - currTrgLeftPos; j++)
                                            if (aMx[currTrgLeftPos + j, currSrcPhrStartPos + i])
                                                sWE2C.Write("{0}-{1} ", j, i);

                                    sWE2C.WriteLine();
                                    if (currTrgRightPos == gv.MaxTarRightExt)
                                        break;
                                    currTrgRightPos++;
                                } while (unionLen + currTrgRightPos <= tarLen && aMx.TargetWordUnaligned(unionLen + currTrgRightPos - 1));
                                if (minTPos - currTrgLeftPos == gv.MaxTarLeftExt)
                                    break;
                                currTrgLeftPos--;
                            } while (currTrgLeftPos >= 0 && aMx.TargetWordUnaligned(currTrgLeftPos));//currTrgLeftPos
                        }//if
                    }//if
                }//for currStrEndPos
            }//for currSrcPhrStartPos
        }

        /// <summary>
        /// Extract NULL phrase translation with word alighnment information
        /// </summary>
        /// <param name="aMx">alignment information for coupus</param>
        /// <param name="srcWords">source side sentence words</param>
        /// <param name="tarWords">target side sentence words</param>
        /// <param name="numCollectedBytes">number of collected characters, increased by the added phrase pairs</param>
        /// <param name="ceList4sort">collected phrase pairs with translating directon</param>
        /// <param name="ecList4sort">collected phrase pairs with transated directon</param>
        private void ExtractNullPhrTranslation(AlignmentMatrix aMx, string[] srcWords, string[] tarWords,
                                ref ulong numCollectedBytes, ref List<string> ceList4sort, ref List<string> ecList4sort)
        {
            StringBuilder stringBuilder = new StringBuilder();
            StringBuilder sb2E2C = new StringBuilder();
            int srcLen = srcWords.Length;
            int tarLen = tarWords.Length;
            // isSrcChosen and isTarChosen are true for aligned words, so false marks a word that
            // can be paired with NULL.
            bool[] isSrcChosen = new bool[srcWords.Length];
            for (int currSrcPos = 0; currSrcPos < srcLen; currSrcPos++)
            {
                if (aMx.SourceWordUnaligned(currSrcPos))
                    isSrcChosen[currSrcPos] = false;
                else
                    isSrcChosen[currSrcPos] = true;
            }
            bool[] isTarChosen = new bool[tarWords.Length];
            for (int currTrgPos = 0; currTrgPos < tarLen; currTrgPos++)
            {
                if (aMx.TargetWordUnaligned(currTrgPos))
                    isTarChosen[currTrgPos] = false;
                else
                    isTarChosen[currTrgPos] = true;
            }
            // The bound nextSrcPos - currSrcPos < 1 lets the inner loop run once, so only
            // single-word spans are produced: an unaligned source word whose neighbours are
            // aligned or sentence edges. In 'a b c' with only b unaligned, 'b ' SEP NULL SEP '0-0
            // ' is emitted. If c were also unaligned, neither b nor c would qualify.
            for (int currSrcPos = 0; currSrcPos < srcLen; currSrcPos++)
            {
                //Translation from NULL
                for (int nextSrcPos = currSrcPos; nextSrcPos - currSrcPos < 1 && nextSrcPos < srcLen; nextSrcPos++)
                {
                    if (isSrcChosen[nextSrcPos]) break;
                    if (!IsAlignedBothSide(isSrcChosen, srcLen, currSrcPos, nextSrcPos)) break;

                    // C2E gets the source word and then NULL, while E2C gets the reverse. Points
                    // are 'i-0' in C2E and '0-i' in E2C, one per source word.
                    stringBuilder = new StringBuilder();
                    sb2E2C = new StringBuilder();
                    sb2E2C.AppendFormat("{0} ", this.gv.SYMBOL_NULL);
                    sb2E2C.Append(this.gv.PhraseSeperator);

                    for (int i = currSrcPos; i <= nextSrcPos; i++)
                    {
                        sb2E2C.AppendFormat("{0} ", srcWords[i]);
                        stringBuilder.AppendFormat("{0} ", srcWords[i]);
                    }
                    sb2E2C.Append(this.gv.PhraseSeperator);
                    stringBuilder.Append(this.gv.PhraseSeperator);

                    stringBuilder.AppendFormat("{0} ", this.gv.SYMBOL_NULL);
                    stringBuilder.Append(this.gv.PhraseSeperator);
                    for (int i = 0; i <= nextSrcPos - currSrcPos; i++)
                    {
                        stringBuilder.AppendFormat("{0}-{1} ", i, 0);
                        sb2E2C.AppendFormat("{0}-{1} ", 0, i);
                    }

                    ceList4sort.Add(stringBuilder.ToString());
                    // As in ExtractFromSentence, only the C2E length counts towards the spill
                    // limit.
                    numCollectedBytes += (ulong)(ceList4sort[ceList4sort.Count - 1].Length);
                    ecList4sort.Add(sb2E2C.ToString());
                }
            }

            // This mirrors the case above for an isolated unaligned target word: C2E gets NULL and
            // then the word, while E2C gets the word and then NULL.
            for (int currTrgPos = 0; currTrgPos < tarLen; currTrgPos++)
            {
                //Translation to NULL
                for (int nextTrgPos = currTrgPos; nextTrgPos - currTrgPos < 1 && nextTrgPos < tarLen; nextTrgPos++)
                {
                    if (isTarChosen[nextTrgPos]) break;

                    if (!IsAlignedBothSide(isTarChosen, tarLen, currTrgPos, nextTrgPos)) break;

                    stringBuilder = new StringBuilder();
                    sb2E2C = new StringBuilder();
                    stringBuilder.AppendFormat("{0} ", this.gv.SYMBOL_NULL);
                    stringBuilder.Append(this.gv.PhraseSeperator);
                    for (int i = currTrgPos; i <= nextTrgPos; i++)
                    {
                        stringBuilder.AppendFormat("{0} ", tarWords[i]);
                        sb2E2C.AppendFormat("{0} ", tarWords[i]);
                    }
                    stringBuilder.Append(this.gv.PhraseSeperator);
                    sb2E2C.Append(this.gv.PhraseSeperator);

                    sb2E2C.AppendFormat("{0} ", this.gv.SYMBOL_NULL);
                    sb2E2C.Append(this.gv.PhraseSeperator);
                    for (int i = 0; i <= nextTrgPos - currTrgPos; i++)
                    {
                        sb2E2C.AppendFormat("{0}-{1} ", i, 0);
                        stringBuilder.AppendFormat("{0}-{1} ", 0, i);
                    }
                    ecList4sort.Add(sb2E2C.ToString());

                    ceList4sort.Add(stringBuilder.ToString());
                    numCollectedBytes += (ulong)(ceList4sort[ceList4sort.Count - 1].Length);
                }
            }
        }

        /// <summary>
        /// This writer-based counterpart of the list overload writes the same line contents
        /// directly into the two FileWriters and ends each pair with WriteLine.
        /// </summary>
        private void ExtractNullPhrTranslation(AlignmentMatrix aMx, string[] srcWords, string[] tarWords, ref FileWriter sWC2E, ref FileWriter sWE2C)
        {
            int srcLen = srcWords.Length;
            int tarLen = tarWords.Length;
            bool[] isSrcChosen = new bool[srcWords.Length];
            for (int currSrcPos = 0; currSrcPos < srcLen; currSrcPos++)
            {
                if (aMx.SourceWordUnaligned(currSrcPos))
                    isSrcChosen[currSrcPos] = false;
                else
                    isSrcChosen[currSrcPos] = true;
            }
            bool[] isTarChosen = new bool[tarWords.Length];
            for (int currTrgPos = 0; currTrgPos < tarLen; currTrgPos++)
            {
                if (aMx.TargetWordUnaligned(currTrgPos))
                    isTarChosen[currTrgPos] = false;
                else
                    isTarChosen[currTrgPos] = true;
            }
            for (int currSrcPos = 0; currSrcPos < srcLen; currSrcPos++)
            {
                //Translation from NULL
                for (int nextSrcPos = currSrcPos; nextSrcPos - currSrcPos < 1 && nextSrcPos < srcLen; nextSrcPos++)
                {
                    if (isSrcChosen[nextSrcPos]) break;
                    if (!IsAlignedBothSide(isSrcChosen, srcLen, currSrcPos, nextSrcPos)) break;

                    sWE2C.Write("{0} ", this.gv.SYMBOL_NULL);
                    sWE2C.Write(this.gv.PhraseSeperator);
                    for (int i = currSrcPos; i <= nextSrcPos; i++)
                    {
                        sWE2C.Write("{0} ", srcWords[i] );
                        sWC2E.Write("{0} ", srcWords[i] );
                    }
                    sWE2C.Write(this.gv.PhraseSeperator);
                    sWC2E.Write(this.gv.PhraseSeperator);

                    sWC2E.Write("{0} ", this.gv.SYMBOL_NULL);
                    sWC2E.Write(this.gv.PhraseSeperator);
                    for (int i = 0; i <= nextSrcPos - currSrcPos; i++)
                    {
                        sWC2E.Write("{0}-{1} ", i , 0);
                        sWE2C.Write("{0}-{1} ", 0, i );
                    }
                    sWC2E.WriteLine();
                    sWE2C.WriteLine();
                }
            }

            for (int currTrgPos = 0; currTrgPos < tarLen; currTrgPos++)
            {
                //Translation to NULL
                for (int nextTrgPos = currTrgPos; nextTrgPos - currTrgPos < 1 && nextTrgPos < tarLen; nextTrgPos++)
                {
                    if (isTarChosen[nextTrgPos]) break;

                    if (!IsAlignedBothSide(isTarChosen, tarLen, currTrgPos, nextTrgPos)) break;

                    sWC2E.Write("{0} ", this.gv.SYMBOL_NULL );
                    sWC2E.Write(this.gv.PhraseSeperator );
                    for (int i = currTrgPos; i <= nextTrgPos; i++)
                    {
                        sWC2E.Write("{0} ", tarWords[i]);
                        sWE2C.Write("{0} ", tarWords[i]);
                    }
                    sWC2E.Write(this.gv.PhraseSeperator);
                    sWE2C.Write(this.gv.PhraseSeperator);

                    sWE2C.Write("{0} ", this.gv.SYMBOL_NULL);
                    sWE2C.Write(this.gv.PhraseSeperator);
                    for (int i = 0; i <= nextTrgPos - currTrgPos; i++)
                    {
                        sWE2C.Write("{0}-{1} ", i , 0);
                        sWC2E.Write("{0}-{1} ", 0, i );
                    }
                    sWE2C.WriteLine();
                    sWC2E.WriteLine();
                }
            }
        }
        //We check the boundary of indices that do not want to exceed
        private bool IsAlignedBothSide(bool[] isAligned, int len, int leftPos, int rishtPos)
        {
            // Returns true when the word before leftPos is aligned or leftPos is 0, and the word
            // after rishtPos is aligned or rishtPos is the last index. The edge tests come first,
            // so isAligned is never read at -1 or at len. With len 3 and positions 1..1, it reads
            // isAligned[0] and isAligned[2].
            if (leftPos == 0 || isAligned[leftPos - 1])
                if (rishtPos == len - 1 || isAligned[rishtPos + 1])
                    return true;
            return false;
        }
        /// <summary>
        /// Checks the inputs and extracts with one worker or gv.NumThread workers. On success the
        /// final tables are left at gv.PhraseC2EFile and gv.PhraseE2CFile with ".sorted" appended.
        /// </summary>
        internal void ParallelExtractPhraseTable()
        {
            DateTime start = DateTime.Now;
            // A missing input file ends the method with a message and produces no output.
            if (!File.Exists(gv.SrcText))
            {
                Console.Error.WriteLine("\tError: cannot find {0}", gv.SrcText); return;
            }

            if (!File.Exists(gv.TarText))
            {
                Console.Error.WriteLine("\tError: cannot find {0}", gv.TarText); return;
            }

            if (!File.Exists(gv.AlignTableFile))
            {
                Console.Error.WriteLine("\tError: cannot find {0}", gv.AlignTableFile); return;
            }

            Sort linuxLikeSort = new Sort(gv);
            Console.Error.WriteLine("\tExtracting phrase table with {0} threads...", gv.NumThread);
            // With one thread, ExtractFromCorpus already writes merged output, so it is only
            // renamed to the .sorted name. Any existing .sorted file is deleted first because
            // File.Move does not overwrite, and File.Delete on a missing file does nothing.
            if (gv.NumThread == 1)
            {
                ExtractFromCorpus(gv.SrcText, gv.TarText, gv.AlignTableFile, gv.PhraseC2EFile, gv.PhraseE2CFile);
                File.Delete(gv.PhraseC2EFile + ".sorted");
                File.Move(gv.PhraseC2EFile, gv.PhraseC2EFile + ".sorted");

                File.Delete(gv.PhraseE2CFile + ".sorted");
                File.Move(gv.PhraseE2CFile, gv.PhraseE2CFile + ".sorted");

                DateTime end1 = DateTime.Now;
                Console.Error.WriteLine("\tSingle-thread phrase extraction time cost is {0}", (end1 - start).ToString());
                return;
            }

            FileSplitMerge fsm = new FileSplitMerge(gv);
            // All three inputs are split into the same number of parts. AsyncDecode reads part i
            // as the original path with i appended, so part i of each file must hold the same
            // sentences.
            fsm.SplitFile(gv.SrcText, gv.NumThread);
            fsm.SplitFile(gv.TarText, gv.NumThread);
            fsm.SplitFile(gv.AlignTableFile, gv.NumThread);

            ExtractPhrDelegate[] intraThreadArray = new ExtractPhrDelegate[gv.NumThread];
            IAsyncResult[] arrayOfIAsyncResult = new IAsyncResult[gv.NumThread];
            // Each worker is started through the delegate's BeginInvoke and runs AsyncDecode on
            // its own part. All workers share this instance, whose fields are only read during
            // extraction.
            for (int intra_threadIdx = 0; intra_threadIdx < gv.NumThread; intra_threadIdx++)
            {
                intraThreadArray[intra_threadIdx] = new ExtractPhrDelegate(this.AsyncDecode);
                arrayOfIAsyncResult[intra_threadIdx] = intraThreadArray[intra_threadIdx].BeginInvoke(intra_threadIdx, null, null);
            }
            // Workers are awaited in index order. EndInvoke rethrows any exception raised inside a
            // worker, which stops the method before merging.
            for (int intra_threadIdx = 0; intra_threadIdx < gv.NumThread; intra_threadIdx++)
            {
                arrayOfIAsyncResult[intra_threadIdx].AsyncWaitHandle.WaitOne();
                intraThreadArray[intra_threadIdx].EndInvoke(arrayOfIAsyncResult[intra_threadIdx]);
            }

            List<string> inputList = new List<string>();
            List<string> inputE2CList = new List<string>();
            // These are the per-part output names that AsyncDecode produced by renaming.
            for (int thrdIdx = 0; thrdIdx < gv.NumThread; thrdIdx++)
            {
                inputList.Add(gv.PhraseC2EFile + thrdIdx + ".sorted");
                inputE2CList.Add(gv.PhraseE2CFile + thrdIdx + ".sorted");
            }

            DateTime start2 = DateTime.Now;
            // The per-part tables, each itself built by MergeSortedFiles, are merged into one
            // final table per direction.
            linuxLikeSort.MergeSortedFiles(inputList, gv.PhraseC2EFile + ".sorted");
            linuxLikeSort.MergeSortedFiles(inputE2CList, gv.PhraseE2CFile + ".sorted");
            DateTime end2 = DateTime.Now;
            Console.Error.WriteLine("\tTime cost of merging sub-sorted phrase pairs is {0}", (end2 - start2).ToString());
            // Unless gv.isKeepTmpFiles is set, the split inputs and per-part outputs are removed.
            // The unsuffixed per-part outputs were already renamed, so deleting them finds
            // nothing, which File.Delete permits.
            if (!gv.isKeepTmpFiles)
                for (int i = 0; i < gv.NumThread; i++)
                {
                    File.Delete(gv.SrcText + i); File.Delete(gv.TarText + i);
                    File.Delete(gv.AlignTableFile + i);
                    File.Delete(gv.PhraseC2EFile + i); File.Delete(gv.PhraseE2CFile + i);
                    File.Delete(gv.PhraseC2EFile + i + ".sorted"); File.Delete(gv.PhraseE2CFile + i + ".sorted");
                }

            DateTime end = DateTime.Now;
            Console.Error.WriteLine("\tParallel phrase extraction time cost is {0}", (end - start).ToString());
        }

        /// <summary>
        /// This is the worker body for part id. It extracts from the id-suffixed inputs, then
        /// renames both outputs to the ".sorted" names that ParallelExtractPhraseTable merges,
        /// deleting any stale file first.
        /// </summary>
        internal void AsyncDecode(int id)
        {
            this.ExtractFromCorpus(gv.SrcText + id, gv.TarText + id, gv.AlignTableFile + id, gv.PhraseC2EFile + id, gv.PhraseE2CFile + id);
            File.Delete(gv.PhraseC2EFile + id + ".sorted");
            File.Move(gv.PhraseC2EFile + id, gv.PhraseC2EFile + id + ".sorted");
            File.Delete(gv.PhraseE2CFile + id + ".sorted");
            File.Move(gv.PhraseE2CFile + id, gv.PhraseE2CFile + id + ".sorted");
        }

    }//ExtractingPhrase
}
