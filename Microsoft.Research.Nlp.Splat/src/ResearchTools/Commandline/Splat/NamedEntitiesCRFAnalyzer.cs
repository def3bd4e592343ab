/*
 * Runs a CRF named-entity tagger over the Penn Treebank 3 tokens of each sentence and turns runs
 * of tokens with the same entity tag into single character spans. The exported Factory builds the
 * analyzer from the "NamedEntities" subfolder of the model directory, and the constructor loads
 * "NER.model" from there. Analyze demands the serialized tokenization, tags each sentence's
 * normalized words, and builds one output sentence per input sentence. Each span's NormalizedToken
 * holds the tag name, and its Offset and Len cover the merged tokens. The result is stored in the
 * bag under this analyzer's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.NamedEntityRecognition;
using System.IO;
using Common.Utils;
using System.ComponentModel.Composition;

namespace Microsoft.Research.Nlp.Analyzers
{
    class NamedEntitiesCRFAnalyzer : IAnalyzer
    {
        NamedEntityTagger m_tagger;
        static private readonly AnalysisName name = new AnalysisName("Named_Entities", "CONLL", "CRF");

        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            public IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get
                {
                    yield return Tuple.Create("en", name);
                }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new NamedEntitiesCRFAnalyzer(Path.Combine(modelDir, "NamedEntities"));
            }
        }

        public NamedEntitiesCRFAnalyzer(string modelDir)
        {
            m_tagger = Serialization.Deserialize<NamedEntityTagger>(Path.Combine(modelDir, "NER.model"));
        }

        public IEnumerable<string> Languages
        {
            get { yield return "en"; }
        }

        public IEnumerable<AnalysisName> Name
        {
            get { yield return name; }
        }

        public void Analyze(IAnalysisBag b)
        {
            var ExSentences = StringSerialization.Deserialize<Tokenization>(b.Demand(new AnalysisName("Tokens", "PennTreebank3")));
            var outSens = new Tokenization();

            foreach (var s in ExSentences)
            {
                var words = s.Tokens.Select(tok => tok.NormalizedToken).ToList();
                var tags = m_tagger.GetNamedEntityTags(words);
                var outS = new Tokenization.Sentence();
                // The output sentence is added even when it gets no spans, so output sentences
                // stay aligned with input sentences.
                outSens.Add(outS);

                Tokenization.TokenInfo curTok = null;
                for (int i = 0; i < words.Count; i++)
                {
                    var token = s.Tokens[i];
                    var tag = tags[i];

                    // A non-entity tag closes the open span, so two entities of the same type
                    // separated by an ordinary word become two spans.
                    if (tag.Equals(NamedEntityType.NOT_A_NAMED_ENTITY))
                    {
                        // close cur
                        curTok = null;
                        continue;
                    }

                    // A new span starts when none is open or when the tag differs from the open
                    // span's tag name; for example, tags PER PER LOC give a PER span over two
                    // tokens and then a LOC span.
                    if (curTok == null || curTok.NormalizedToken != tag.ToString())
                    {
                        curTok = new Tokenization.TokenInfo();
                        curTok.NormalizedToken = tag.ToString();
                        curTok.Offset = token.Offset;
                        outS.Tokens.Add(curTok);
                    }

                    // The span is stretched to the end of the current token and includes any gap
                    // between tokens; for example, a span at offset 10 plus a token at offset 16
                    // with length 5 gives Len 16 + 5 - 10 = 11.
                    curTok.Len = token.Offset + token.Len - curTok.Offset;
                }
            }

            b.Provide(name, StringSerialization.Serialize(outSens));
        }
    }
}
