/*
 * Builds a phrase table or a hierarchical rule table from a source text, a target text and a
 * word-alignment file, all named in one shared GV settings object. Main hands the command line to
 * BELTATECExtractController, which parses it into GV and can first convert a combined alignment
 * file into the three inputs. It then builds the table once, or per split chunk followed by a
 * sorted merge. The finished table is moved to a ".PreFilter" name and filtered back to its final
 * name; rule tables can then be compressed the same way. BuildPhraseTable and BuildHieroRules each
 * run estimation, extraction and scoring in a fixed order, and all steps read and overwrite file
 * names in the same GV.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using System.Diagnostics;

using BELTATECBaseDefinition;

namespace BelviNex
{
    class BELTATECPhrRuleExtractor
    {
        /// <summary>
        /// Passes the raw argument array on unchanged; the build result does not set an exit code.
        /// </summary>
        static void Main(string[] args)
        {
            BELTATECExtractController extractor = new BELTATECExtractController();            
            extractor.ExtractController(args);          
        }
    }

    public class BELTATECExtractController
    {
        /// <summary>
        /// Shared with every helper built below, so a file name one step rewrites is what the next
        /// step reads.
        /// </summary>
        private GV gv;
        public void ExtractController(string argstr)
        {
            // A null string means nothing to do, and no defaults are applied.
            if (argstr == null)
            {
                return;
            }
            // Tokens are split on single spaces, with runs of spaces collapsed, so "-srct  a.txt"
            // gives two tokens.
            string[] args = argstr.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            ExtractController(args);
        }

        public void ExtractController(string[] args)
        {            
            // A fresh GV on each call keeps settings from an earlier call from carrying over.
            gv = new GV();           

            // SetParameters returns false after help, an unknown option or a format error; nothing
            // is built then.
            if (!gv.SetParameters(args))
            {
                return;
            }


            if (gv.isDebug)
            {
                Debugger.Break();
            }

            if (gv.NeedWAConvert && File.Exists(gv.SrcTarAliFile))
            {
                bool isUpdated = false;
                // Conversion is skipped only when all three outputs exist and each was last
                // accessed after the combined alignment file; otherwise it runs and rewrites them.
                if (File.Exists(gv.SrcText) && File.Exists(gv.TarText) && File.Exists(gv.AlignTableFile))
                {
                    DateTime LastAccessTime_SrcText = File.GetLastAccessTime(gv.SrcText);
                    DateTime LastAccessTime_TarText = File.GetLastAccessTime(gv.TarText);
                    DateTime LastAccessTime_AlignTableFile = File.GetLastAccessTime(gv.AlignTableFile);
                    DateTime LastAccessTime_SrcTarAliFile = File.GetLastAccessTime(gv.SrcTarAliFile);

                    isUpdated = LastAccessTime_SrcTarAliFile < LastAccessTime_SrcText
                        && LastAccessTime_SrcTarAliFile < LastAccessTime_TarText
                        && LastAccessTime_SrcTarAliFile < LastAccessTime_AlignTableFile;
                }

                if (!isUpdated)
                {
                    ParseRedmondWA convertor = new ParseRedmondWA(gv);
                    convertor.Redmond2BeltatecWA(gv.SrcTarAliFile, gv.SrcText, gv.TarText, gv.AlignTableFile);
                }
                else
                {
                    Console.Error.WriteLine("Note: word alignment format conversion is skipped!");
                }
            }

            ToBuildTableWithSplitMode();
        }

        /// <summary>
        /// Builds one table or NumSplitModels sub-tables, merges them, then filters and optionally
        /// compresses the result. Each stage moves the current file aside under a suffix and writes
        /// the new result back under the final name.
        /// </summary>
        private void ToBuildTableWithSplitMode()
        {
            if (gv.NumSplitModels < 1)
            {
                Console.Error.WriteLine("Fatal Error: the number of spliting files cannot be less than one!");
                return;
            }

            // Holds the name of the table being built; it is reset below because single mode never
            // assigns it.
            string fileToDelete = gv.finalPhraseTable;
            DateTime t1 = System.DateTime.Now;
            if (gv.NumSplitModels == 1)
            {//only one global table is built.                
                ToBuiildTableWithSingleMode();
            }
            else
            {//split table and then merging the probability files

                // Chunk files take the input name plus a zero-based index, which the loop below
                // rebuilds, e.g. "c.txt0", "c.txt1".
                FileSplitMerge splitter = new FileSplitMerge(gv);
                splitter.SplitFile(gv.SrcText, gv.NumSplitModels);
                splitter.SplitFile(gv.TarText, gv.NumSplitModels);
                splitter.SplitFile(gv.AlignTableFile, gv.NumSplitModels);

                string srcFileName = gv.SrcText;
                string tarFileName = gv.TarText;
                string alignFileName = gv.AlignTableFile;

                List<string> sortedTempOutputFiles = new List<string>();
                for (int m = 0; m < gv.NumSplitModels; m++)
                {
                    Console.Error.WriteLine("Building the {0}th sub-model out of {1} ...", (m + 1).ToString(), gv.NumSplitModels);

                    // GV file names are repointed at chunk m, so the builders below read only that
                    // chunk.
                    gv.SrcText = srcFileName + m;
                    gv.TarText = tarFileName + m;
                    gv.AlignTableFile = alignFileName + m;
                    if (gv.ToBuildPhrTable)
                    {
                        BuildPhraseTable ep = new BuildPhraseTable(gv);
                        ep.ToExtractPhraseTable();
                        fileToDelete = gv.finalPhraseTable;
                    }
                    else if (gv.ToBuildHieroRule)
                    {
                        // Split mode uses every line of each chunk, since a ratio of exactly 1.0
                        // skips the sampling in BuildHieroRules.
                        gv.HieroExtractionRatio = 1.0f;
                        BuildHieroRules hierorulebuilder = new BuildHieroRules(gv);
                        hierorulebuilder.ToExtractHieroRules();
                        fileToDelete = gv.finalHieroRuleFile;
                    }

                    // The old copy is deleted first because File.Move throws when the target
                    // already exists.
                    File.Delete(fileToDelete + m);
                    File.Move(fileToDelete, fileToDelete + m);
                    sortedTempOutputFiles.Add(fileToDelete + m);

                    //Delete src/tar/align files
                    File.Delete(gv.SrcText);
                    // Chunk inputs are removed right after use whatever isKeepTmpFiles says.
                    File.Delete(gv.TarText);
                    File.Delete(gv.AlignTableFile);
                }
                // The whole-data model is saved under index NumSplitModels, after the chunk models
                // 0 to NumSplitModels-1.
                if (gv.IsAddGlobalModelUnderSplitModel && gv.ToBuildPhrTable)
                {//to add global model for back off, it is only for phrase table building now
                    gv.SrcText = srcFileName;
                    gv.TarText = tarFileName;
                    gv.AlignTableFile = alignFileName;
                    Console.Error.WriteLine("\t Building the model over the whole training data ...");
                    ToBuiildTableWithSingleMode();

                    File.Delete(fileToDelete + gv.NumSplitModels);
                    File.Move(fileToDelete, fileToDelete + gv.NumSplitModels);
                    sortedTempOutputFiles.Add(fileToDelete + gv.NumSplitModels);

                    // The count now includes the global model, e.g. 3 chunks become 4, so
                    // ProbFileMerge combines all four.
                    gv.NumSplitModels++;
                }
                Console.Error.WriteLine("Merging the sub-models and performing the post-processing ...");
                Sort sorter = new Sort(gv);
                // The per-model tables are merged into one ".sortmerge" file, which ProbFileMerge
                // folds into the final table using the model count.
                sorter.MergeSortedFiles(sortedTempOutputFiles, fileToDelete + ".sortmerge");
                if (!gv.isKeepTmpFiles)
                {
                    foreach (string fileName in sortedTempOutputFiles)
                    {
                        File.Delete(fileName);
                    }
                }
                splitter.ProbFileMerge(fileToDelete + ".sortmerge", gv.NumSplitModels, fileToDelete);

                if (!gv.isKeepTmpFiles)
                {
                    File.Delete(fileToDelete + ".sortmerge");
                }
            }

            // The final name is chosen again here, because in single mode fileToDelete still holds
            // the phrase table name from above.
            if (gv.ToBuildPhrTable)
            {
                fileToDelete = gv.finalPhraseTable;
            }
            else if (gv.ToBuildHieroRule)
            {
                fileToDelete = gv.finalHieroRuleFile;
            }

            if (File.Exists(fileToDelete + ".PreFilter"))
            {
                File.Delete(fileToDelete + ".PreFilter");
            }
            // Filtering reads from ".PreFilter" and writes under the final name, so the unfiltered
            // table is gone unless temp files are kept.
            File.Move(fileToDelete, fileToDelete + ".PreFilter");
            FilterController filterctrler = new FilterController(gv);
            filterctrler.ToProcessTable(fileToDelete + ".PreFilter", fileToDelete);
            if (!gv.isKeepTmpFiles)
            {
                File.Delete(fileToDelete + ".PreFilter");
            }

            // Compression only applies to rule tables and runs on the filtered output.
            if (gv.ToCompressHieroRuleTable && gv.ToBuildHieroRule)
            {
                if (File.Exists(fileToDelete + ".PreCompress"))
                {
                    File.Delete(fileToDelete + ".PreCompress");
                }
                File.Move(fileToDelete, fileToDelete + ".PreCompress");
                CompressHieroRules crules = new CompressHieroRules(gv);
                crules.ProcessRuleFile(fileToDelete + ".PreCompress", fileToDelete);
                if (!gv.isKeepTmpFiles)
                {
                    File.Delete(fileToDelete + ".PreCompress");
                }
            }

            DateTime t2 = System.DateTime.Now;
            Console.Error.WriteLine("\tTime cost for BELTATEC Phrase&Rule table building = {0}", (t2 - t1).ToString());
            Console.Error.WriteLine("Model training done!");
        }

        /// <summary>
        /// Builds one table over the current GV inputs, preferring a phrase table when both build
        /// flags are set.
        /// </summary>
        private void ToBuiildTableWithSingleMode()
        {            
            DateTime t1 = System.DateTime.Now;
            if (gv.ToBuildPhrTable)
            {
                BuildPhraseTable ep = new BuildPhraseTable(gv);
                ep.ToExtractPhraseTable();
            }
            else if (gv.ToBuildHieroRule)
            {
                BuildHieroRules hierorulebuilder = new BuildHieroRules(gv);
                hierorulebuilder.ToExtractHieroRules();
            }
            else
            {
                Console.Error.WriteLine("Note: No phrase scoring task received!");
                return;
            }

            DateTime t2 = System.DateTime.Now;
            Console.Error.WriteLine("\tTime cost for BELTATEC Phrase&Rule table building = {0}", (t2 - t1).ToString());
        }
    }

    class BuildPhraseTable
    {
        private GV GV;
        public BuildPhraseTable(GV _gv)
        {
            GV = _gv;
        }

        /// <summary>
        /// Word translation probabilities are computed first, then phrases are extracted and
        /// scored. The score file next to PhraseC2EFile becomes the final table, and the word
        /// tables are then deleted.
        /// </summary>
        public void ToExtractPhraseTable()
        {
            DateTime t1 = System.DateTime.Now;
            WordTransProbEstimate wordProbEstimate = new WordTransProbEstimate(GV);
            wordProbEstimate.ComputeWordProb();

            ExtractingPhrase phrExtracor = new ExtractingPhrase(GV);
            phrExtracor.ParallelExtractPhraseTable();

            PhrRuleProbEstimate phrProb = new PhrRuleProbEstimate(GV);
            phrProb.ComputePhraseProb();

            // Cleared first so the move below does not throw on an existing table.
            if (File.Exists(GV.finalPhraseTable))
            {
                File.Delete(GV.finalPhraseTable);
            }
            File.Move(GV.PhraseC2EFile + ".Score", GV.finalPhraseTable);
            File.Delete(GV.PhraseC2EFile + ".Score");
            File.Delete(GV.PhraseE2CFile + ".Score");
            File.Delete(GV.wordTransTableC2E);
            File.Delete(GV.wordTransTableE2C);

            DateTime t2 = System.DateTime.Now;
            Console.Error.WriteLine("\tTime cost for BELTATEC Phrase&Rule table building = {0}", (t2 - t1).ToString());
        }
    }

    class BuildHieroRules
    {
        private GV GV;
        public BuildHieroRules(GV _gv)
        {
            GV = _gv;
        }

        /// <summary>
        /// Optionally samples the inputs, then extracts rules, estimates word probabilities and
        /// scores the rules. The source-to-target score file becomes finalHieroRuleFile.
        /// </summary>
        public void ToExtractHieroRules()
        {
            string srcFileName = GV.SrcText;
            string tarFileName = GV.TarText;
            string alignFileName = GV.AlignTableFile;

            // With a ratio other than 1.0, sampled copies are written under names with the ratio
            // appended, and those copies feed the extraction.
            if (GV.HieroExtractionRatio != 1.0f)
            {
                srcFileName = GV.SrcText + "." + GV.HieroExtractionRatio;
                tarFileName = GV.TarText + "." + GV.HieroExtractionRatio;
                alignFileName = GV.AlignTableFile + "." + GV.HieroExtractionRatio;

                List<string> inputFileNames = new List<string>();
                List<string> outputFileNames = new List<string>();
                inputFileNames.Add(GV.SrcText);
                inputFileNames.Add(GV.TarText);
                inputFileNames.Add(GV.AlignTableFile);
                outputFileNames.Add(srcFileName);
                outputFileNames.Add(tarFileName);
                outputFileNames.Add(alignFileName);

                ReduceFileSize(inputFileNames, outputFileNames);
            }

            // Fixed temporary names replace any values set by options, and the shared GV keeps
            // them after this method returns.
            GV.wordTransTableC2E = "TempS2T.ws.txt";
            GV.wordTransTableE2C = "TempT2S.ws.txt";
            GV.PhraseC2EFile = "TempS2T.Rule.txt";
            GV.PhraseE2CFile = "TempT2S.Rule.txt";

            ElnoRo.RuleExtraction extractor = new ElnoRo.RuleExtraction(GV);
            extractor.ParallelExtractRules(srcFileName, tarFileName, alignFileName);

            WordTransProbEstimate wordProbEstimate = new WordTransProbEstimate(GV);
            wordProbEstimate.ComputeWordProb();

            PhrRuleProbEstimate ruleProb = new PhrRuleProbEstimate(GV);
            ruleProb.ComputePhraseProb();

            // Only the reverse score file and raw rule files are removed here; the forward score
            // file is still needed for the move below.
            if (!GV.isKeepTmpFiles)
            {
                File.Delete(GV.PhraseE2CFile + ".Score");
                File.Delete(GV.wordTransTableC2E);
                File.Delete(GV.wordTransTableE2C);
                File.Delete(GV.PhraseC2EFile);
                File.Delete(GV.PhraseE2CFile);
            }

            if (File.Exists(GV.finalHieroRuleFile))
            {
                File.Delete(GV.finalHieroRuleFile);
            }
            File.Move(GV.PhraseC2EFile + ".Score", GV.finalHieroRuleFile);
            
            // Sampled copies exist only when the ratio is not 1.0, so only then are they removed.
            if (!GV.isKeepTmpFiles && GV.HieroExtractionRatio != 1.0f)
            {
                File.Delete(srcFileName);
                File.Delete(tarFileName);
                File.Delete(alignFileName);
            }
            File.Delete(GV.PhraseC2EFile + ".Score");
        }

        /// <summary>
        /// Copies the same randomly chosen lines from each parallel input to its matching output,
        /// so sentence pairs and their alignment stay in line.
        /// </summary>
        void ReduceFileSize(List<string> inputFile, List<string> outFile)
        {
            // The input and output lists must be non-empty and the same length; otherwise the
            // method returns without sampling.
            if (inputFile == null || outFile == null || inputFile.Count == 0 || inputFile.Count != outFile.Count)
            {
                Console.Error.WriteLine("Note: File sampling fails !!!");
                return;
            }

            Console.Error.WriteLine("Sampling training data with ration of {0} when building hierarchical rules ...", GV.HieroExtractionRatio);

            // Every output is written in the encoding detected for the first input.
            Encoding defaultEncoding = FileEncoding.GetFileEncoding(inputFile[0], GV.defaultEncoding);
            StreamReader[] readers = new StreamReader[inputFile.Count];
            FileWriter[] writers = new FileWriter[outFile.Count];
            for (int i = 0; i < inputFile.Count; i++)
            {
                readers[i] = new StreamReader(inputFile[i], FileEncoding.GetFileEncoding(inputFile[i], GV.defaultEncoding));
                writers[i] = new FileWriter(outFile[i], false, defaultEncoding);
            }

            ulong ID = 0;
            // A fixed seed of 1 makes the same lines be chosen on every run for the same data.
            Random rdm = new Random(1);
            string[] items = new string[inputFile.Count];
            // Only the first file's end is checked, and each pass reads one line from every file
            // in step.
            while (!readers[0].EndOfStream)
            {
                ID++;

                for (int i = 0; i < inputFile.Count; i++)
                {
                    items[i] = readers[i].ReadLine();
                }

                // Each line is kept with probability about equal to the ratio, e.g. 0.3 keeps
                // roughly 30 percent of lines.
                if (rdm.NextDouble() <= GV.HieroExtractionRatio)
                {
                    for (int i = 0; i < outFile.Count; i++)
                    {
                        writers[i].WriteLine(items[i]);
                    }
                }
            }//end while file read

            for (int i = 0; i < outFile.Count; i++)
            {
                readers[i].Close();
                writers[i].Close();
            }
        }
    }

    /// <summary>
    /// Selects entries of a built table by a development file, using the settings parsed into the
    /// GV it was given.
    /// </summary>
    class ScreenPhrRuleTable
    {
        private GV GV;
        public ScreenPhrRuleTable(GV _gv)
        {
            GV = _gv;
        }

        public void GetLimitTable(string argstr)
        {
            if (argstr == null)
            {
                return;
            }
            string[] args = argstr.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            GetLimitTable(args);
        }
        public void GetLimitTable(string[] args)
        {
            // Options are parsed into the GV passed to the constructor, so values not named here
            // keep whatever that GV already held.
            if (!GV.SetParameters(args))
            {
                return;
            }

            if (GV.IsScreenByDevdata)
            {
                ScreenCoreEntries screener = new ScreenCoreEntries(GV);
                if (GV.ToBuildPhrTable)
                {
                    // The boolean tells the screener whether the table holds rules (true) or
                    // phrases (false).
                    screener.SelectCoreItemSet(GV.finalPhraseTable, GV.devFileForScreen, false, GV.screenedOutputFile);
                }
                else
                {
                    screener.SelectCoreItemSet(GV.finalHieroRuleFile, GV.devFileForScreen, true, GV.screenedOutputFile);
                }
            }
        }
    }
}
