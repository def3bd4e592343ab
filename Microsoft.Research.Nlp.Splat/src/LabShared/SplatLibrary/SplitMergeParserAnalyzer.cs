/*
 * Produces constituency trees and their scores for English text from a Penn Treebank tokenization
 * that is already in the analysis bag. A MEF-exported factory builds the analyzer over the
 * SplitMergeParser folder, where the grammar config and a span-pruning tagger are loaded once. For
 * each sentence, Analyze maps tokens to vocabulary ids and asks the tagger where constituents
 * cannot start or end. It then runs a coarse-to-fine parse under those limits and provides the
 * trees and scores in sentence order under two names.
 */
using Common.Parsing;
using Common.Parsing.ChartCellPruning;
using Common.Parsing.SplitMerge;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;

namespace Microsoft.Research.Nlp.Analyzers
{
    internal class SplitMergeParserAnalyzer : IAnalyzer
    {
        public SplitGrammarConfig m_grammarConfig;
        public SpanTagger m_spanTagger;

        private static readonly AnalysisName name = new AnalysisName("Constituency_Tree", "PennTreebank3", "SplitMerge");
        private static readonly AnalysisName scoresName = new AnalysisName("Constituency_Tree_Score", "Score", "SplitMerge");

        [Export(typeof(IAnalyzerFactory))]
        private class Factory : IAnalyzerFactory
        {
            public IEnumerable<System.Tuple<string, AnalysisName>> Analyses
            {
                get
                {
                    yield return System.Tuple.Create("en", name);
                    yield return System.Tuple.Create("en", scoresName);

                }
            }
            /// <summary>
            /// The language argument is not consulted; every analyzer is built from the same model
            /// subfolder.
            /// </summary>
            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new SplitMergeParserAnalyzer(Path.Combine(modelDir, "SplitMergeParser"));
            }
        }

        internal SplitMergeParserAnalyzer(string configDir)
        {
            // Both file names are relative and are opened while the DirectoryHold over configDir
            // is in scope; the tagger takes the coarse grammar's vocabulary, so its ids match the
            // parser's terminals.
            using (new Common.IO.DirectoryHold(configDir))
            {
                m_grammarConfig = new SplitGrammarConfig("SplitMerge.config");
                m_spanTagger = new SpanTagger("spanPrune.stagger", m_grammarConfig.Coarse.Vocab);
            }
        }

        public IEnumerable<string> Languages
        {
            get
            {
                yield return "en";
            }
        }

        public IEnumerable<AnalysisName> Name
        {
            get
            {
                yield return name;
                yield return scoresName;
            }
        }

        public void Analyze(IAnalysisBag b)
        {
            var tokenization = StringSerialization.Deserialize<Tokenization>(b.Demand(new AnalysisName("Tokens", "PennTreebank3")));
            var parsetrees = new List<string>();
            var scoreTrees = new List<double>();

            foreach (var sentence in tokenization)
            {
                int[] typedTerminals;
                // The vocabulary and span tagger are shared instance state, so locking them
                // serializes access when several threads call Analyze on one instance.
                lock (m_grammarConfig.Coarse.Vocab)
                {
                    typedTerminals = sentence.Tokens.Select(tok => m_grammarConfig.Coarse.Vocab[tok.NormalizedToken]).ToArray();
                }

                bool[] cannotStart = null, cannotEnd = null;
                string[] canStartTags = null;
                lock (m_spanTagger)
                {
                    m_spanTagger.TagSpans(typedTerminals, ref cannotStart, ref cannotEnd, ref canStartTags);
                }
               
                var parserResult = SplitMergeParser.Coarse2FineParse(new SplitMergeParser.ParserInput
                {
                    Terminals = typedTerminals,
                    CannotStart = cannotStart,
                    CannotEnd = cannotEnd,
                    Config = m_grammarConfig,
                    Index = 0
                });

                parsetrees.Add(parserResult.BestParse.ToString());
                // The score of the packed forest's top node, kept at the same index as the tree
                // added above.
                scoreTrees.Add(parserResult.PackedForest.Nodes[parserResult.PackedForest.Top].BestScore);
            }

            b.Provide(name, StringSerialization.Serialize(parsetrees));
            b.Provide(scoresName, StringSerialization.Serialize(scoreTrees));
        }

        private int TerminalId(Tokenization.TokenInfo tok)
        {
            return m_grammarConfig.Coarse.Vocab[tok.NormalizedToken];
        }
    }
}
