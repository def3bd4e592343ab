/*
 * Runs a semi-Markov CRF named-entity extractor over the Penn Treebank 3 tokens of each sentence
 * and turns every returned chunk into a character span labelled with the chunk's type. The
 * exported Factory points the analyzer at the "NamedEntitiesWiki" subfolder. The constructor takes
 * the language from the name of that folder's parent directory, sets the extractor's static
 * BASEPATH and then loads "model.txt" from a subfolder named after the language. Analyze reads the
 * tokenization, produces one output sentence per input sentence, and provides the serialized spans
 * under this analyzer's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel.Composition;
using Common.MachineLearning.SemiMarkovConditionalRandomField;
using Common.Utils;

namespace Microsoft.Research.Nlp.Analyzers
{
    class NamedEntitiesSemiCRFAnalyzer : IAnalyzer
    {
        SemiCRFNER m_tagger;
        static AnalysisName name = new AnalysisName("Named_Entities_Wiki", "Wiki", "SemiCRF");
        string m_lang;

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
                return new NamedEntitiesSemiCRFAnalyzer(Path.Combine(modelDir, "NamedEntitiesWiki"));
            }
        }

        public NamedEntitiesSemiCRFAnalyzer(string modelDir)
        {
            // The language comes from the enclosing directory; for example,
            // "models/en/NamedEntitiesWiki" gives "en".
            string lang = Directory.GetParent(modelDir).Name;

            // BASEPATH is static, so every SemiCRFNER shares it, and the analyzer constructed last
            // sets it for all of them.
            Common.MachineLearning.SemiMarkovConditionalRandomField.SemiCRFNER.BASEPATH = modelDir;
            m_tagger = new SemiCRFNER(Path.Combine(modelDir, Path.Combine(lang, "model.txt")), lang);
            m_lang = lang;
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
                var outS = new Tokenization.Sentence();
                outSens.Add(outS);
                Tokenization.TokenInfo curTok = null;

                // The code below reads each chunk's First as its starting token index, Second as
                // its token count and Third as its label.
                var namedEntityChunks = m_tagger.ExtractNamedEntityChunks(words);
                foreach (var ne in namedEntityChunks)
                {
                    curTok = new Tokenization.TokenInfo();
                    var first = s.Tokens[ne.First];
                    curTok.Offset = first.Offset;
                    curTok.Len = first.Len;
                    // A one-token chunk skips this loop and keeps the first token's length; a
                    // chunk with First 3 and Second 2 starts at token 3 and ends at the end of
                    // token 4.
                    for (int i = 1; i < ne.Second; i++)
                    {
                        var next = s.Tokens[ne.First + i];
                        curTok.Len = next.Offset + next.Len - curTok.Offset;
                    }
                    curTok.NormalizedToken = ne.Third;
                    outS.Tokens.Add(curTok);
                }
            }
            b.Provide(name, StringSerialization.Serialize(outSens));
        }
    }
}
