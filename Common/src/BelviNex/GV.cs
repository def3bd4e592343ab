/*
 * Holds every setting the table-building steps share, as public fields with defaults, and fills
 * them from command-line tokens. SetParameters walks the tokens once: a flag option sets a field,
 * and a value option consumes the next token. It returns false after printing help, on an unknown
 * option, on any parse exception, or when two output separators are equal, and callers stop on
 * false. The same instance is passed to every step, so later steps see both the parsed values and
 * any names earlier steps overwrite.
 */
using System;
using System.Text;
using BELTATECBaseDefinition;

namespace BelviNex
{
    public class GV
    {
        /// <summary>
        /// Set by -needconvertwa; the controller converts SrcTarAliFile into the three training
        /// inputs only when this is set and that file exists.
        /// </summary>
        public bool NeedWAConvert = false;
        /// <summary>
        /// When false, the build steps delete intermediate, merge and filter files after use; both
        /// -debug and -keeptmpfiles set it.
        /// </summary>
        public bool isKeepTmpFiles = false;
        public bool isDebug = false;
        /// <summary>
        /// Consulted only for phrase tables in split mode, where a model over the full data joins
        /// the merge as one extra sub-model.
        /// </summary>
        public bool IsAddGlobalModelUnderSplitModel = false;
        /// <summary>
        /// Read by ScreenPhrRuleTable; the extraction controller ignores it.
        /// </summary>
        public bool IsScreenByDevdata = false;  

        /// <summary>
        /// If both -tphr and -thiero are given, a phrase table is built, because callers test this
        /// flag first.
        /// </summary>
        public bool ToBuildPhrTable = false;
        public int out_format_of_wordtrans = 1; //0 represents C-E sperately, 1 represents fullset.
        public int out_format_of_phrasetrans = 1; //0 represents C-E sperately, 1 represents fullset.
        public int Logarithm_Format = 2;// 1 represents log(pro), 2 prepresents -log(pro).
        public int To_Filter_By_Punc = 0; //0 is default, as no punctuation filtering.
        public int UniformToNULLTransProb = 0; //0 tune the word to NULL probability, 1 uniformly process the probabilities, -1 optimistically keep all the original NULL probabilities
        public int To_Append_InsertDel = 0; //0 is nondecored ufd/dfu format, 1 is color-based decored stuff, 2 is ufd/dfu-mark format; 
        public bool To_Append_AlignInfo = false; //0 is only main three scores, 1 is to append consistence info

        public bool ToBuildHieroRule = false;
        /// <summary>
        /// Takes effect only together with ToBuildHieroRule.
        /// </summary>
        public bool ToCompressHieroRuleTable = false;

        /// <summary>
        /// -tasktype casts any integer to TaskID without checking that it matches a declared value.
        /// </summary>
        public TaskID TaskType;

        /// <summary>
        /// Returns true with all defaults kept when args is null. Options are matched
        /// case-insensitively, while their values keep the case given.
        /// </summary>
        public bool SetParameters(string[] args)
        {
            if (args == null)
            {
                return true;
            }
            try
            {
                // Value options advance i inside their branch, so the loop skips the value token
                // they consumed.
                for(int i=0; i<args.Length; i++)
                {
                    if (args[i].ToLower().Equals("-tphr"))
                    {
                        ToBuildPhrTable = true;                       
                    }
                    else if (args[i].ToLower().Equals("-thiero"))
                    {
                        ToBuildHieroRule = true;
                    }
                    else if (args[i].ToLower().Equals("-pos"))
                    {
                        WithPOS = true;
                    }
                    else if (args[i].ToLower().Equals("-freq"))
                    {
                        WithFreq = true;
                    }
                    else if (args[i].ToLower().Equals("-outencoding"))
                    {
                        // Kept only as a name; no Encoding object is made from it here.
                        outputEncoding = args[++i];
                    }
                    else if (args[i].ToLower().Equals("-inputencoding"))
                    {
                        // An unknown encoding name throws, and the catch below turns that into a
                        // false result.
                        defaultEncoding = Encoding.GetEncoding(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-debug"))
                    {
                        // Debug mode also keeps temp files so intermediate output can be
                        // inspected.
                        isDebug = true;
                        isKeepTmpFiles = true;
                    }
                    else if (args[i].ToLower().Equals("-keeptmpfiles"))
                    {
                        isKeepTmpFiles = true;
                    }
                    else if (args[i].ToLower().Equals("-numsplitmodels"))
                    {
                        // Values below 1 are accepted here; the controller rejects them later with
                        // a fatal message.
                        NumSplitModels = int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-addglobalmodel"))
                    {
                        IsAddGlobalModelUnderSplitModel = true;
                    }
                    else if (args[i].ToLower().Equals("-screenbydev"))
                    {
                        IsScreenByDevdata = true;
                    }
                    else if (args[i].ToLower().Equals("-devfile"))
                    {
                        devFileForScreen = args[++i];
                    }
                    else if (args[i].ToLower().Equals("-screenedoutput"))
                    {
                        screenedOutputFile = args[++i];
                    }
                    else if (args[i].ToLower().Equals("-max_c"))
                    {
                        MaxLenSrcPhr = int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-max_e"))
                    {
                        MaxLenTarPhr = int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-cutoff"))
                    {
                        Cutoff_Phrase = int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-absoluteprobdiscount"))
                    {
                        AbsoluteProbDiscount = float.Parse(args[++i]);
                        // An out-of-range value falls back to 0, not to the 0.7 default, e.g. 1.5
                        // becomes 0.
                        if (AbsoluteProbDiscount < 0 || AbsoluteProbDiscount > 1)
                        {
                            AbsoluteProbDiscount = 0;
                        }
                    }
                    else if (args[i].ToLower().Equals("-numthread"))
                    {
                        NumThread = int.Parse(args[++i]);
                        // Values outside 1 to 32 fall back to 1, e.g. 64 or 0 both give a single
                        // thread.
                        if (NumThread < 1 || NumThread > 32)
                        {
                            NumThread = 1;
                        }
                    }
                    else if (args[i].ToLower().Equals("-memsize"))
                    {
                        // The kb, mb and gb suffixes multiply by 1024, 1048576 and 1073741824; a
                        // bare number means bytes.
                        string memstr = args[++i].ToLower();
                        if (memstr.EndsWith("kb"))
                        {
                            // Math.Max lets the buffer only grow past its current value: "512mb"
                            // gives 536870912, below the 1000000000 default, so the default stays,
                            // while "2gb" gives 2147483648.
                            WinSortMemoryBufferSize = Math.Max(WinSortMemoryBufferSize, ulong.Parse(memstr.Substring(0, memstr.Length - 2)) * 1024);
                        }
                        else if (memstr.EndsWith("mb"))
                        {
                            WinSortMemoryBufferSize = Math.Max(WinSortMemoryBufferSize, ulong.Parse(memstr.Substring(0, memstr.Length - 2)) * 1048576);
                        }
                        else if (memstr.EndsWith("gb"))
                        {
                            WinSortMemoryBufferSize = Math.Max(WinSortMemoryBufferSize, ulong.Parse(memstr.Substring(0, memstr.Length - 2)) * 1073741824);
                        }
                        else
                        {
                            WinSortMemoryBufferSize = Math.Max(WinSortMemoryBufferSize, ulong.Parse(memstr));
                        }
                    }
                    else if (args[i].ToLower().Equals("-punc"))
                    {
                        To_Filter_By_Punc = int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-nulllextrans"))
                    {
                        To_Consider_LEX_NULL_Translation = int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-nullphrtrans"))
                    {
                        To_Consider_Phr_NULL_Translation = int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-tutntp"))
                    {
                        UniformToNULLTransProb = int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-srct"))
                    {
                        SrcText = args[++i];
                    }
                    else if (args[i].ToLower().Equals("-tart"))
                    {
                        TarText = args[++i];
                    }
                    else if (args[i].ToLower().Equals("-at"))
                    {
                        AlignTableFile = args[++i];
                    }
                    else if (args[i].ToLower().Equals("-srctrgali"))
                    {
                        SrcTarAliFile = args[++i];
                    }
                    else if (args[i].ToLower().Equals("-needconvertwa"))
                    {
                        NeedWAConvert = true;
                    }
                    else if (args[i].ToLower().Equals("-usemsraalignmerge"))
                    {
                        UseBeltatecAlignMerge = true;
                    }
                    else if (args[i].ToLower().Equals("-tempsortfolder"))
                    {
                        TempSortFolder = args[++i];
                    }
                    else if (args[i].ToLower().Equals("-o_ce"))
                    {
                        PhraseC2EFile = args[++i];
                    }
                    else if (args[i].ToLower().Equals("-o_ec"))
                    {
                        PhraseE2CFile = args[++i];
                    }
                    else if (args[i].ToLower().Equals("-w_ce"))
                    {
                        wordTransTableC2E = args[++i];
                    }
                    else if (args[i].ToLower().Equals("-w_ec"))
                    {
                        wordTransTableE2C = args[++i];
                    }

                    else if (args[i].ToLower().Equals("-msle"))
                    {
                        MaxSrcLeftExt = int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-msre"))
                    {
                        MaxSrcRightExt = int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-mtle"))
                    {
                        MaxTarLeftExt = int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-mtre"))
                    {
                        MaxTarRightExt = int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-su"))
                    {
                        ShowUnit = int.Parse(args[++i]);
                    }

                    else if (args[i].ToLower().Equals("-insertdel"))
                    {
                        To_Append_InsertDel = int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-addalign"))
                    {
                        To_Append_AlignInfo = true;
                    }
                    else if (args[i].ToLower().Equals("-outphrasetable"))
                    {
                        finalPhraseTable = args[++i];
                    }

                    // for hierarchical and collocation rules
                    else if (args[i].ToLower().Equals("-phrt"))
                    {
                        hieroPhraseFile = args[++i];
                    }
                    else if (args[i].ToLower().Equals("-outhierorules"))
                    {
                        finalHieroRuleFile = args[++i];
                    }
                    else if (args[i].ToLower().Equals("-mapl"))
                    {
                        MaximumPhraseLen = int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-matn"))
                    {
                        MaximumTokenNum = int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-her"))
                    {
                        // There is no range check; any value of 1 or more keeps every line when
                        // sampling, because NextDouble is always below 1.
                        HieroExtractionRatio = float.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-datapath"))
                    {
                        ExtractorDataPath = args[++i];
                    }
                    else if (args[i].ToLower().Equals("-tasktype"))
                    {
                        TaskType = (TaskID)int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-topnum"))
                    {
                        NumKeepTop = int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-mophomerge"))
                    {
                        MophoMerge = int.Parse(args[++i]);
                    }
                    else if (args[i].ToLower().Equals("-filterbystopwords"))
                    {
                        // Any value other than 1, such as 0 or 2, turns stopword filtering off.
                        if (int.Parse(args[++i]) == 1)
                        {
                            FilterByStopwords = true;
                        }
                        else
                        {
                            FilterByStopwords = false;
                        }
                    }
                    else if (args[i].ToLower().Equals("-stopwordfile"))
                    {
                        c2eStopwordFile = args[++i];
                    }
                    else if (args[i].ToLower().Equals("-hotfilteringfile"))
                    {
                        hotFilteringFile = args[++i];
                    }
                    else if (args[i].ToLower().Equals("-manualrulefile"))
                    {
                        manullyBuiltRuleFile = args[++i];
                    }
                    else if (args[i].ToLower().Equals("-compress"))
                    {
                        ToCompressHieroRuleTable = true;
                    }
                    else
                    {
                        // Help prints usage and returns false, so callers stop without building
                        // anything.
                        if (args[i].ToLower().Equals("-h") || args[i].ToLower().Equals("-help"))
                        {
                            Console.Error.Write("Usage & Default Setting: PhraseExtractOch.exe -tfyt 0 -tfyb 0 -max_c 3 -max_e 5 -srct c.txt -tart e.txt ");
                            Console.Error.Write("-tdf c_nist.txt -at AlignedTable.txt -o_ce PhraseC2E.txt -o_ec PhraseE2C.txt ");
                            Console.Error.Write("-tphr -thiero ");  
                            Console.Error.WriteLine("-msre 1 -mtle 1 -mtre 1 -su 1000 ");
                            return false;
                        }
                        else
                        {
                            // An unknown option stops parsing at once, and later tokens are not
                            // read.
                            Console.Error.WriteLine("Parameter of {0} is not validate! Pls type -h or -help", args[i]);
                            return false;
                        }
                    }
                }
            }
            catch
            {
                // Reached when an option's value is missing (i runs past the end), a number fails
                // to parse or an encoding is unknown.
                Console.Error.WriteLine("Parameter format errors! Pls type -h or -help");
                return false;
            }
            // The three separators must be pairwise distinct for output fields to be split apart
            // again; the defaults " ||| ", " || " and "\t" pass.
            if (outputFormatSeparater == PhraseSeperator || outputFormatSeparater == wordAlignInfoSeparater || PhraseSeperator == wordAlignInfoSeparater)
            {
                Console.Error.WriteLine("Conflicts of String Separater definitions!!!");
                return false;
            }
            return true;
        }       
      
        /// <summary>
        /// Passed as the fallback encoding to FileEncoding.GetFileEncoding when input files are
        /// opened.
        /// </summary>
        public Encoding defaultEncoding = Encoding.GetEncoding("gb18030");
        public string outputEncoding = "gb2312";

        public string outputFormatSeparater = " ||| ";
        public string wordAlignInfoSeparater = " || ";

        public string SysPath = "";
        /// <summary>
        /// Default input names; split mode appends a chunk index to them and rewrites these fields
        /// while each chunk is built.
        /// </summary>
        public string SrcText = "c.txt";
        public string TarText = "e.txt";
        public string AlignTableFile = "AlignedTable.txt";
        public string SrcTarAliFile = "";
        /// <summary>
        /// Set by -usemsraalignmerge, but already true by default, so that option cannot turn it
        /// off.
        /// </summary>
        public bool UseBeltatecAlignMerge = true;

        /// <summary>
        /// The value 1 builds one global table; larger values split the inputs into that many
        /// chunks.
        /// </summary>
        public int NumSplitModels = 1;

        public string devFileForScreen = "smoke_dev.txt";
        public string screenedOutputFile = "BELTATECPhrTable_DevScreened.txt";

        /// <summary>
        /// Overwritten with fixed temporary names when hierarchical rules are built.
        /// </summary>
        public string PhraseC2EFile = "PhraseC2E.txt";
        public string PhraseE2CFile = "PhraseE2C.txt";
        public string wordTransTableC2E = "word_translation_table.f2e";
        public string wordTransTableE2C = "word_translation_table.e2f";
        /// <summary>
        /// The controller also derives temporary names from this, adding a chunk index,
        /// ".sortmerge" or ".PreFilter".
        /// </summary>
        public string finalPhraseTable = "BELTATECPhrTable.txt";
        public string PhraseSeperator = "\t";

        /// <summary>
        /// Half the processor count, at least 1: 8 processors give 4 threads, and 1 processor gives
        /// 0, raised to 1.
        /// </summary>
        public int NumThread = Math.Max(1, Environment.ProcessorCount / 2);
        /// <summary>
        /// Measured in bytes, as the -memsize suffixes show; 1000 * 1000 * 1000 still fits in an
        /// int before widening.
        /// </summary>
        public ulong WinSortMemoryBufferSize = 1000 * 1000 * 1000;
        /// <summary>
        /// Limits set by -max_c and -max_e for source and target phrase lengths.
        /// </summary>
        public int MaxLenSrcPhr = 3;
        public int MaxLenTarPhr = 5;
        /// <summary>
        /// Set by -msle, -msre, -mtle and -mtre.
        /// </summary>
        public int MaxSrcLeftExt = 1;
        public int MaxSrcRightExt = 1;
        public int MaxTarLeftExt = 1;
        public int MaxTarRightExt = 1;
        /// <summary>
        /// Set by -su.
        /// </summary>
        public int ShowUnit = 100000;
        public float Prob_Align_Null_Default = 0.0000001f;
        /// <summary>
        /// Set by -cutoff.
        /// </summary>
        public int Cutoff_Phrase = 1;
        /// <summary>
        /// Set by -absoluteprobdiscount, which accepts only values from 0 to 1.
        /// </summary>
        public float AbsoluteProbDiscount = 0.7f;

        public string SYMBOL_NULL = "<NULL>";
        public string SYMBOL_SRCTOKEN = "<SRCTOKEN>";
        public string SYMBOL_TARTOKEN = "<TARTOKEN>";
        public int To_Consider_LEX_NULL_Translation = 1; //0 is to discard 1 is to keep the NULL probabilities!!!
        public int To_Consider_Phr_NULL_Translation = 1; //0 is to discard 1 is to keep the NULL probabilities!!!
        public string TempSortFolder = "";

        /// <summary>
        /// With this default, a single-mode rule build samples about 30 percent of lines; split
        /// mode forces 1.0 and uses all lines.
        /// </summary>
        public float HieroExtractionRatio = 0.3f;

        public string hieroPhraseFile = "phrases.txt"; //it is a final result file, in which contains all the hierarchical and collocation rules

        /// <summary>
        /// Output name of the rule table, which filtering and compression also derive temporary
        /// names from.
        /// </summary>
        public string finalHieroRuleFile = "rules.txt";

        /// <summary>
        /// Set by -mapl and -matn respectively.
        /// </summary>
        public int MaximumPhraseLen = 10;
        public int MaximumTokenNum = 5;
        /// <summary>
        /// Fixed strings; no option changes them.
        /// </summary>
        public string FirstPlaceHolder = "[x1]";
        public string SecondPlaceHolder = "[x2]";
        public string newSeparateString = "\t";
        /// <summary>
        /// Fixed split character; no option changes it.
        /// </summary>
        public char[] spaceSeparator = { ' ' };
        /// <summary>
        /// Set by -topnum.
        /// </summary>
        public int NumKeepTop = 10;
        /// <summary>
        /// Set by -mophomerge.
        /// </summary>
        public int MophoMerge = 1;

        /// <summary>
        /// On by default; -filterbystopwords with any value other than 1 turns it off.
        /// </summary>
        public bool FilterByStopwords = true;
        /// <summary>
        /// No option in SetParameters sets this name.
        /// </summary>
        public string fnStemmer = "stemmer.txt";                       // morphology file
        public string c2eStopwordFile = "StopWordsFile.txt";           // C2E stopword file
        public string manullyBuiltRuleFile = "PpCollocation_Rule.txt"; // Manually Built Rule file
        public string hotFilteringFile = "HotFiltering.txt";           // Hot Filtering file
        
        /// <summary>
        /// Set by -datapath.
        /// </summary>
        public string ExtractorDataPath = "BELTATECExtractorData";

        public string POSSep = "/";
        /// <summary>
        /// Set by the -pos and -freq flags, which can only turn them on.
        /// </summary>
        public bool WithPOS = false;
        public bool WithFreq = false;
    }
}
