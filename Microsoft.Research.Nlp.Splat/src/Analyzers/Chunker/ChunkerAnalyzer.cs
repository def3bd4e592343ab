/*
 * Runs an external native chunker over each tokenized sentence and publishes the tagged output as
 * the English "Chunker" analysis. The two static externs call into chunker.dll, with strings
 * marshaled as BSTRs. The constructor hands the model folder to the native side before any tagging
 * can take place. Analyze demands the PennTreebank3 tokens, sends each sentence as one
 * space-joined string, and provides a list with one output string per sentence.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Research.Nlp.Analyzers
{
    public class ChunkerAnalyzer : IAnalyzer
    {
        /// <summary>
        /// Called from the constructor, so it runs before any call to TagSentenceBSTR.
        /// </summary>
        [DllImport("chunker.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool Init([MarshalAs(UnmanagedType.BStr)] string dataFolder);

        /// <summary>
        /// Takes one space-separated sentence and returns the tagged text through outputstr.
        /// Analyze passes option 0 and treats a false return as a failure.
        /// </summary>
        [DllImport("chunker.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool TagSentenceBSTR(
                        [MarshalAs(UnmanagedType.BStr)] string inputstr,
                        [MarshalAs(UnmanagedType.BStr)] out string outputstr, int option
        );

        public ChunkerAnalyzer(string language, string modelDir )
        {
            Init(modelDir);
        }

        private static readonly AnalysisName name = new AnalysisName("Chunker", "SpecializedChunks", "ChunkerC++");

        public IEnumerable<string> Languages
        {
            get { yield return "en"; }
        }

        public IEnumerable<AnalysisName> Name
        {
            get { yield return name; }
        }

        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            public IEnumerable<System.Tuple<string, AnalysisName>> Analyses
            {
                get { yield return Tuple.Create<string, AnalysisName>("en", name); }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new ChunkerAnalyzer(language, Path.Combine(modelDir, "Chunker"));
            }
        }

        public void Analyze(IAnalysisBag b)
        {
            var tokenization = StringSerialization.Deserialize<Tokenization>(b.Demand(new AnalysisName("Tokens", "PennTreebank3")));
            var analysis = new List<string>();
            foreach (var sentence in tokenization)
            {
                try
                {
                    // Joins the normalized tokens with single spaces. A sentence with no tokens
                    // makes Aggregate throw, and the catch below turns that into an empty entry.
                    var toks = sentence.Tokens.Select(ti => ti.NormalizedToken).Aggregate((x, y) => x + " " + y);
                    string str;
                    if (ChunkerAnalyzer.TagSentenceBSTR(toks, out str, 0))
                    {
                        analysis.Add(str);
                    }
                    else
                    {
                        Common.Utils.Logger.WriteLine("Error occurred when getting chunks for sentence: " + toks);
                        // A failed sentence still adds an empty string, so the output list stays
                        // index-aligned with the tokenization's sentences.
                        analysis.Add(string.Empty);
                    }
                }
                catch (Exception e)
                {
                    Common.Utils.Logger.WriteLine(e.Message);
                    analysis.Add(string.Empty);
                }
            }
            b.Provide(name, StringSerialization.Serialize(analysis));
        }
    }
}
