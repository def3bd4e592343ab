/*
 * Reads a text translation table, treats each run of consecutive lines with the same first field
 * (split on gv.PhraseSeperator) as one group, and writes every group back out after filtering.
 * Each group is first sorted by its scores and cut to gv.NumKeepTop lines by CutoffTransTable. It
 * then passes through the merger or noise filters that Init built for the configured task type.
 * Fields are rejoined with gv.outputFormatSeparater on output. SeparateSrcWordsByUnderline is an
 * independent pass over a file in that output format.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using BELTATECBaseDefinition;

namespace BelviNex
{
    /// <summary>
    /// Cutoff the translation table to keep top N translations.
    /// </summary>
    class CutoffTransTable
    {
        private GV gv;

        public CutoffTransTable(GV _gv)
        {
            gv = _gv;
        }

        /// <summary>
        /// A positive nTop is written into gv.NumKeepTop before cutting, so the new limit stays in
        /// force for every later cut that reads the same gv object; zero or a negative value keeps
        /// the limit already there.
        /// </summary>
        public List<string> ToCutoff(List<string> entries, int nTop)
        {
 
            if (nTop > 0)
            {
                this.gv.NumKeepTop = nTop;
            }
            
            return ToCutoff(entries);
        }

        /// <summary>
        /// Sorts the caller's list in place and cuts its tail, so the argument is changed and the
        /// same list is returned; for example 10 entries with NumKeepTop 4 leave the 4 best after
        /// RemoveRange(4, 6).
        /// </summary>
        public List<string> ToCutoff(List<string> entries)
        {
            entries.Sort(new Comparison<string>(compareEntries));
            if (entries.Count > gv.NumKeepTop)
                entries.RemoveRange(gv.NumKeepTop, entries.Count - gv.NumKeepTop);
            return entries;
        }

        /// <summary>
        /// Orders entries by the space or tab separated scores in their third field, comparing up
        /// to the first four scores in turn and putting the higher score first. For example, scores
        /// "0.5 0.2" against "0.5 0.3" tie on the first and return 1 on the second, so B sorts
        /// before A. A missing or unparsable score makes the pair count as equal from that score
        /// on.
        /// </summary>
        private int compareEntries(string entryA, string entryB)
        {
            string[] partsA = entryA.Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.None);
            string scoresA = partsA[2];
            string[] partsB = entryB.Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.None);
            string scoresB = partsB[2];

            string[] scoreArrayA = scoresA.Split(new char[] { ' ', '\t' });
            string[] scoreArrayB = scoresB.Split(new char[] { ' ', '\t' });

            for (int i = 0; i < 4; i++)
            {
                try
                {
                    float scoreA = float.Parse(scoreArrayA[i]);
                    float scoreB = float.Parse(scoreArrayB[i]);

                    if (scoreA > scoreB)
                        return -1;
                    if (scoreA < scoreB)
                        return 1;
                }
                catch
                {
                    return 0;
                }
            }

            return 0;
        }

    }


    class FilterController
    {
        private CutoffTransTable cutTab;
        private MophoMerger mpm;
        private FilterC2EStopwordsTrans filterTab;
        private FilterNoiseE2C filterEC;
        private FilterNoiseJ2E filterJE;
        private GV gv;

        
        public FilterController(GV _gv)
        {
            gv = _gv;
        }


        /// <summary>
        /// Builds only the helpers the current task type and flags need, leaving the others null;
        /// ToProcessTable checks the same flags before using each helper, so the two sets of
        /// conditions must be kept in step.
        /// </summary>
        private void Init()
        {
            cutTab = new CutoffTransTable(gv);
            if (gv.MophoMerge > 0 && gv.TaskType == TaskID.C2E)
                mpm = new MophoMerger(gv);
            if (gv.FilterByStopwords && gv.TaskType == TaskID.C2E)
                filterTab = new FilterC2EStopwordsTrans(gv);
            if (gv.FilterByStopwords && gv.TaskType == TaskID.E2C)
                filterEC = new FilterNoiseE2C(gv);
            if (gv.TaskType == TaskID.J2E)
                filterJE = new FilterNoiseJ2E(gv);
        }
                

        public void ToProcessTable(string inFile, string outFile)
        {
            Init();
            DateTime t1 = DateTime.Now;
            Console.Error.WriteLine("Filtering translation table ...");
            
            StreamReader srIn = new StreamReader(inFile, FileEncoding.GetFileEncoding(inFile,gv.defaultEncoding));
            FileWriter swOut = new FileWriter(outFile, false,Encoding.GetEncoding(gv.outputEncoding));

            // currentSrc stays null until the first non-blank line and then holds the key of the
            // group being collected; i_cnt counts how many group boundaries have been passed.
            string currentSrc = null;
            string newSrc = "";
            ulong i_cnt = 0;
            List<string> entries = new List<string>();

            Console.Error.WriteLine(" ");
            while (!srIn.EndOfStream)
            {
                // Trailing whitespace is removed before splitting, and empty lines are skipped so
                // they neither start nor break a group.
                string tempEntry = srIn.ReadLine().TrimEnd();
                if (tempEntry.Length == 0)
                    continue;
                string[] parts = tempEntry.TrimEnd().Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.None);
                if (parts.Length == 0)
                    continue;
                newSrc = parts[0];
                if (currentSrc == null)
                    currentSrc = newSrc;
                // A new key closes the previous group, so lines with the same key must already be
                // adjacent in the input; if they are not, each run is filtered and cut as a
                // separate group.
                if (currentSrc != null && !currentSrc.Equals(newSrc))
                {
                    // do some filter 
                    // filter based on scores
                    if (gv.NumKeepTop > 0)
                        entries = cutTab.ToCutoff(entries);
                    // Merge based on Mophos
                    if (gv.TaskType == TaskID.C2E)
                    {
                        // The score cutoff has already run, so the merger and the stopword filter
                        // only see the top NumKeepTop entries.
                        if (gv.MophoMerge > 0)
                            entries = mpm.mergeEntries(entries);
                        // filter based Chinese stopwords
                        if (gv.FilterByStopwords)
                            entries = filterTab.ToProcessBasedOnStopwords(entries);
                    }
                    // for e2c
                    else if (gv.TaskType == TaskID.E2C)
                    {
                        if (gv.FilterByStopwords)
                            entries = filterEC.PerformFilter(entries);
                    }
                    else if (gv.TaskType == TaskID.J2E)
                    {
                        // For J2E the noise filter runs with no flag check, matching Init, which
                        // always creates it for that task type.
                        entries = filterJE.PerformFilter(entries);
                    }


                    for (int k = 0; k < entries.Count; k++)
                    {
                        swOut.WriteLine(entries[k].Replace(gv.PhraseSeperator,gv.outputFormatSeparater));
                    }

                    // The finished group is cleared and the line that triggered the boundary
                    // becomes the first entry of the next group.
                    entries.Clear();
                    currentSrc = newSrc;
                    entries.Add(tempEntry);
                    i_cnt++;
                }
                else
                {
                    entries.Add(tempEntry);
                }

            }
            // do some filter
            if (entries.Count > 0)
            {
                // filter based on scores
                if (gv.NumKeepTop > 0)
                    entries = cutTab.ToCutoff(entries);
                // Merge based on Mophos
                if (gv.TaskType == TaskID.C2E)
                {
                    if (gv.MophoMerge > 0)
                        entries = mpm.mergeEntries(entries);
                    // filter based Chinese stopwords
                    if (gv.FilterByStopwords)
                        entries = filterTab.ToProcessBasedOnStopwords(entries);
                }
                // for e2c
                else if (gv.TaskType == TaskID.E2C)
                {
                    if (gv.FilterByStopwords)
                        entries = filterEC.PerformFilter(entries);
                }
                else if (gv.TaskType == TaskID.J2E)
                {
                    entries = filterJE.PerformFilter(entries);
                }


                // The last group is written here because the loop only flushes a group when a
                // different key follows it.
                for (int k = 0; k < entries.Count; k++)
                {
                    swOut.WriteLine(entries[k].Replace(gv.PhraseSeperator, gv.outputFormatSeparater));
                }
            }
            srIn.Close();
            swOut.Close();
            DateTime t2 = DateTime.Now;
            Console.Error.WriteLine("\tFiltering time cost is {0}", (t2 - t1).ToString());
        }


        /// <summary>
        /// Splits each non-empty line on gv.outputFormatSeparater, dropping empty fields. Spaces in
        /// the first field become underscores, and the fields are joined again with the same
        /// separator. For example, with separator "|||", the line "le chat|||the cat|||0.5" becomes
        /// "le_chat|||the cat|||0.5". Output uses the encoding detected for the input, not
        /// gv.outputEncoding.
        /// </summary>
        public void SeparateSrcWordsByUnderline(string inputFile,string outFile)
        {
            Console.Error.WriteLine("\tReplace the separators in source rules with underlines ...");
            Encoding defaultEnc = FileEncoding.GetFileEncoding(inputFile,gv.defaultEncoding);
            StreamReader srIn = new StreamReader(inputFile,defaultEnc);
            FileWriter swOut = new FileWriter(outFile,false,defaultEnc);
            while (!srIn.EndOfStream)
            {
                string temp = srIn.ReadLine();
                if (!string.IsNullOrEmpty(temp))
                {
                    string[] parts=temp.Split(new string[]{gv.outputFormatSeparater},StringSplitOptions.RemoveEmptyEntries);
                    string newRule=parts[0].Replace(" ","_");
                    for (int i = 1; i < parts.Length; i++)
                        newRule = newRule + gv.outputFormatSeparater + parts[i];
                    swOut.WriteLine(newRule);
                }
                    
            }
            srIn.Close();
            swOut.Close();
        }

    }


}
