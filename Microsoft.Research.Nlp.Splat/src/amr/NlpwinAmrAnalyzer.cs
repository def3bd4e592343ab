/*
 * Runs a native NLPWIN library to produce AMR graphs and tokens for text. The nested wrapper loads
 * the library, binds its init, command and terminate entry points, and turns text commands into
 * result and error strings. The analyzer's constructor builds a sentence separator and a wrapper,
 * then replays the command file "amr.cmn" to set the library up. Analyze splits the input into
 * sentences, sends each one to the library as an "analyze" command, and reads token and AMR lines
 * out of the reply. It then publishes both results to the analysis bag. The MEF-exported factory
 * maps two-letter language codes to the library's three-letter names.
 */
namespace Microsoft.Research.Nlp.Analyzers
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;

    using Common.IO;
    using Common.Text;
    using Common.Text.SentSep;
    using SentenceSeparator = Common.Text.SentSep.SentenceSeparator;

    public class NlpwinAmrAnalyzer : IAnalyzer
    {
        /// <summary>
        /// Published with the tokenization built from the native library's own token lines, so it
        /// can differ from other tokenizers' output.
        /// </summary>
        public static readonly AnalysisName AmrTokensName = new AnalysisName("Tokens", "NLPWIN", "NlpwinLfConversion");
        /// <summary>
        /// Published as one AMR string per non-blank sentence, in the same order as the sentences
        /// in the token analysis.
        /// </summary>
        public static readonly AnalysisName AmrName = new AnalysisName("AMR", "LDC2014T12", "NlpwinLfConversion");

        #region Wrapper class for calling the nlpwin.dll
        /// <summary>
        /// Owns the native module handle; the delegates are only usable while the handle is loaded,
        /// so Dispose clears them in step with freeing it.
        /// </summary>
        private class NlpwinWrapper : IDisposable
        {
            [UnmanagedFunctionPointer(CallingConvention.Winapi)]
            private delegate bool Init(IntPtr pvUi, [MarshalAs(UnmanagedType.Bool)] bool processIniFiles, IntPtr dictPath);

            [UnmanagedFunctionPointer(CallingConvention.Winapi)]
            private delegate void Terminate();

            [UnmanagedFunctionPointer(CallingConvention.Winapi)]
            private delegate bool Command([MarshalAs(UnmanagedType.BStr)] string command,
                [MarshalAs(UnmanagedType.Bool)] bool verbose,
                [MarshalAs(UnmanagedType.Bool)] bool interactive,
                [MarshalAs(UnmanagedType.Bool)] bool graphical,
                [MarshalAs(UnmanagedType.BStr)] ref string results,
                [MarshalAs(UnmanagedType.BStr)] ref string errors);

            private static class NativeMethods
            {
                [DllImport("kernel32.dll")]
                public static extern IntPtr LoadLibrary(string dllToLoad);

                [DllImport("kernel32.dll")]
                public static extern bool FreeLibrary(IntPtr hModule);

                [DllImport("kernel32.dll")]
                public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);
            }

            private IntPtr _hDllModule;
            private Init _init;
            private Terminate _terminate;
            private Command _command;

            public NlpwinWrapper(string dir, string threeLetterLanguageName)
            {
                _init = null;
                _terminate = null;
                _command = null;

                // Library loading and NLPInit both run inside the DirectoryHold scope on dir. The
                // DLL is loaded by bare file name, e.g. "nlpenu.dll" for "enu".
                using (DirectoryHold hold = new DirectoryHold(dir))
                {
                    string dllName = "nlp" + threeLetterLanguageName + ".dll";
                    _hDllModule = NativeMethods.LoadLibrary(dllName);
                    if (_hDllModule == IntPtr.Zero)
                    {
                        throw new Exception("Failed to load " + dllName + " from directory " + dir);
                    }

                    _init = GetProcDelegate<Init>("NLPInit");
                    _command = (Command)Marshal.GetDelegateForFunctionPointer(
                        NativeMethods.GetProcAddress(_hDllModule, "NLPCommand3"),
                        typeof(Command)
                        );
                    _terminate = GetProcDelegate<Terminate>("NLPTerminate");
                    // Init gets null UI and dictionary pointers and is asked to process ini files;
                    // a false return aborts construction with the library still loaded.
                    if (!_init(IntPtr.Zero, true, IntPtr.Zero))
                    {
                        throw new Exception("Failed to initialize nlpwin");
                    }
                }
            }

            public void Dispose()
            {
                // Zeroing the handle after freeing makes a second Dispose call do nothing, and
                // clearing _terminate keeps NLPTerminate from running twice.
                if (_hDllModule != IntPtr.Zero)
                {
                    if (_terminate != null)
                    {
                        _terminate();
                        _terminate = null;
                    }

                    if (!NativeMethods.FreeLibrary(_hDllModule))
                    {
                        Trace.TraceWarning("NlpwinWrapper Failed to release dll module handle");
                    }
                    _hDllModule = IntPtr.Zero;
                }
            }

            /// <summary>
            /// Resolves an exported symbol by name and wraps it as delegate type T. It throws if T
            /// is not a delegate or the symbol is absent.
            /// </summary>
            private T GetProcDelegate<T>(string name)
            {
                Type delType = typeof(T);
                if (!delType.IsSubclassOf(typeof(Delegate)))
                {
                    throw new ArgumentException("Type must be a delegate");
                }

                IntPtr dllPtr = NativeMethods.GetProcAddress(_hDllModule, name);
                if (dllPtr == IntPtr.Zero)
                {
                    throw new Exception("Failed to get function with name " + name + " from dll");
                }
                return (T)(object)Marshal.GetDelegateForFunctionPointer(dllPtr, delType);
            }

            /// <summary>
            /// Both strings start empty because they are marshalled by ref as BSTRs; the library's
            /// boolean return is passed straight back as success.
            /// </summary>
            public bool Eval(string input, out string results, out string errors)
            {
                errors = "";
                results = "";
                return _command(input, false, false, false, ref results, ref errors);
            }
        }
        #endregion

        /// <summary>
        /// Created once per analyzer and reused for every sentence of every Analyze call.
        /// </summary>
        NlpwinWrapper _wrapper;
        SentenceSeparator _ss;

        [Export(typeof(IAnalyzerFactory))]
        private class Factory : IAnalyzerFactory
        {
            #region IAnalyzerFactory Members

            public IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get 
                {
                    // Five languages are advertised here, while the analyzer's own Languages
                    // property yields only "en".
                    foreach (string language in new string[] {"en", "de", "es", "fr", "ja"} )
                    {
                        yield return Tuple.Create(language, AmrName);
                    }
                }
            }

            /// <summary>
            /// Each code selects the library's three-letter name and the sentence separator's
            /// language name; any other code throws. For example "de" loads "nlpdeu.dll" from
            /// modelDir/NlpwinAmr.
            /// </summary>
            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                switch (language)
                {
                    case "en":
                        return new NlpwinAmrAnalyzer(Path.Combine(modelDir, "NlpwinAmr"), "enu", "english");
                    case "de":
                        return new NlpwinAmrAnalyzer(Path.Combine(modelDir, "NlpwinAmr"), "deu", "german");
                    case "es":
                        return new NlpwinAmrAnalyzer(Path.Combine(modelDir, "NlpwinAmr"), "esn", "spanish");
                    case "fr":
                        return new NlpwinAmrAnalyzer(Path.Combine(modelDir, "NlpwinAmr"), "fra", "french");
                    case "ja":
                        return new NlpwinAmrAnalyzer(Path.Combine(modelDir, "NlpwinAmr"), "jpn", "japanese");
                    default:
                        throw new Exception("unknown language for nlpwin " + language);
                }
            }

            #endregion
        }

        #region IAnalyzer Members

        public IEnumerable<string> Languages
        {
            get { yield return "en"; }
        }

        public IEnumerable<AnalysisName> Name
        {
            get
            {
                yield return AmrTokensName;
                yield return AmrName;
            }
        }

        public void Analyze(IAnalysisBag b)
        {
            Tokenization res = new Tokenization();
            List<string> amr = new List<string>();


            // Sentences whose text is only whitespace are skipped, so they add neither a
            // tokenization sentence nor an AMR entry.
            foreach (SentenceReturnBuffer sb in _ss.FindSentencesDetailed(b.Input))
            {
                int n = sb.cchSent;
                string text = b.Input.Substring(sb.iStart, n);
                if (text.Trim().Length == 0)
                {
                    continue;
                }

                string results;
                string errors;
                // A false return aborts the whole analysis, and nothing is provided to the bag for
                // earlier sentences.
                if (!_wrapper.Eval("analyze " + text, out results, out errors))
                {
                    throw new Exception("Failed to analyze input: " + errors);
                }

                List<string> tokens = new List<string>();
                StringBuilder sb_amr = new StringBuilder();
                foreach (string line in results.Split('\n'))
                {
                    string trimmed = line.Trim();
                    // A token is everything after the first tab. With no tab, IndexOf gives -1 and
                    // the whole trimmed line, "@@T " prefix included, becomes the token.
                    if (trimmed.StartsWith("@@T "))
                    {
                        int i = trimmed.IndexOf('\t');
                        string token = trimmed.Substring(i+1);
                        tokens.Add(token);
                    }
                    // AMR lines are stripped of their four-character prefix and joined with single
                    // spaces. For example "@@A (w / want-01" and "@@A   :ARG0 (b / boy))" give "(w
                    // / want-01 :ARG0 (b / boy))".
                    if (trimmed.StartsWith("@@A "))
                    {
                        if (sb_amr.Length > 0)
                        {
                            sb_amr.Append(' ');
                        }
                        sb_amr.Append(trimmed.Substring(4).Trim());
                    }
                }

                // Aligns the library's token strings back onto the sentence text, giving offsets
                // relative to the start of that sentence.
                var toks = TreebankToker.AdjustTokenRangeWithBackMapping(text, tokens.ToArray());
                var ts = new Tokenization.Sentence
                {
                    Len = sb.cchSent,
                    Offset = sb.iStart,
                };
                ts.Tokens.AddRange(toks.Select(tok => TreebankTokenizeAnalyzer.Maptok(b.Input, tok, sb.iStart))); // Convert character offsets.
                res.Add(ts);
                amr.Add(sb_amr.ToString());
            }

            b.Provide(AmrTokensName, StringSerialization.Serialize(res));
            b.Provide(AmrName, StringSerialization.Serialize(amr));
        }

        #endregion


        /// <summary>
        /// tla picks the DLL and language picks the sentence separator. The library must be
        /// initialized before the command file is replayed.
        /// </summary>
        public NlpwinAmrAnalyzer(string dir, string tla, string language)
        {
            _ss = new SentenceSeparator(language);
            _wrapper = new NlpwinWrapper(dir, tla);
            var cmds = File.ReadAllLines(Path.Combine(dir, "amr.cmn"));
            // Empty lines and lines starting with "//" after leading whitespace are dropped. Each
            // remaining command is sent in file order, and the first failure throws. The
            // accumulated text logs each command followed by its results and errors.
            string str = cmds.Where(l => !(string.IsNullOrEmpty(l) || l.TrimStart().StartsWith("//"))).Aggregate("", (s, cmd) =>
            {
                string r, e;
                if (!_wrapper.Eval(cmd, out r, out e))
                {
                    throw new Exception("Failed to initialize nlpwin: " + e);
                }
                return s + cmd + "\n" + r + "\n" + e + "\n";
            });
            Trace.TraceInformation(str);
        }
    }
}
