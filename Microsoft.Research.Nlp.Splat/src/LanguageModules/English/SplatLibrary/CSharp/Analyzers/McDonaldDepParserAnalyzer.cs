/*
 * Runs a labeled dependency parser over sentences that are already tokenized and POS-tagged, and
 * writes the results as CoNLL text. For each sentence it builds a parser Sentence from the tokens
 * and the tag at the same position, then parses it into heads and labels. Those are formatted into
 * CoNLL lines and appended to one shared buffer, with a blank line after every sentence. The whole
 * buffer is provided as a single serialized string.
 */
using Common.DependencyParsing;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Text;

namespace Microsoft.Research.Nlp.Analyzers
{
    public class McDonaldDepAnalyzer : IAnalyzer
    {
        private LabeledDependencyParser m_parser;
        public McDonaldDepAnalyzer(string modelDir)
        {
            // The model loads once, when the analyzer is constructed, and is reused for every
            // Analyze call.
            this.m_parser = new LabeledDependencyParser(Path.Combine(modelDir, "parser.model"));
        }

        static readonly AnalysisName name = new AnalysisName("Labeled_Dependency_Tree", "CoNLL", "McDonaldEisner");

        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            public IEnumerable<Tuple<string, AnalysisName>> Analyses { get { yield return Tuple.Create("en", name); } }
            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                // The model is read from modelDir/DependencyParser/parser.model.
                return new McDonaldDepAnalyzer(Path.Combine(modelDir, "DependencyParser"));
            }
        }

        public IEnumerable<string> Languages { get { yield return "en"; } }

        public IEnumerable<AnalysisName> Name { get { yield return name; } }

        public void Analyze(IAnalysisBag b)
        {
            var t = StringSerialization.Deserialize<Tokenization>(b.Demand(new AnalysisName("Tokens", "PennTreebank3")));
            var tags = StringSerialization.Deserialize<List<List<string>>>(b.Demand(new AnalysisName("POS_Tags", "PennTreebank3")));
            // One builder collects every sentence, so the output is a single block of text rather
            // than a list per sentence.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < t.Count; i++)
            {
                var sentenceTokens = t[i];
                var sentenceTags = tags[i];

                var conllParserSentence = new Sentence();
                for(int j=0; j<sentenceTokens.Tokens.Count; j++)
                {
                    // Index is 1-based, following CoNLL. The char span end is inclusive, so a
                    // token at offset 10 with length 4 spans 10 to 13.
                    conllParserSentence.Add(new Sentence.Token()
                    { Index = j + 1, Word = sentenceTokens.Tokens[j].RawToken, NormalizedWord = sentenceTokens.Tokens[j].NormalizedToken, PartOfSpeech = sentenceTags[j], TokenCharSpan = new Range<int>(sentenceTokens.Tokens[j].Offset, sentenceTokens.Tokens[j].Offset+sentenceTokens.Tokens[j].Len-1) });
                }
                // Item1 holds the heads and Item2 the labels, and both are handed to the
                // serializer in that order.
                var labeledHeadsAndLabels = m_parser.Parse(conllParserSentence);
                foreach (var line in ConllSerializer.ConllLinesFromSentence(conllParserSentence, labeledHeadsAndLabels.Item1, labeledHeadsAndLabels.Item2))
                {
                    sb.AppendLine(line);
                }
                // A blank line ends each sentence, as CoNLL format requires.
                sb.AppendLine();
            }
            b.Provide(name, StringSerialization.Serialize(sb.ToString()));
        }
    }
}
