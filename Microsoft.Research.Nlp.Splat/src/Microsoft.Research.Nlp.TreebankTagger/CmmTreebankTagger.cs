/*
 * Assigns Penn Treebank part-of-speech tags with a CMM tagger. The exported factory loads it from
 * modelDir/CmmTagger/tagger_model.gz, or the second constructor accepts an already built tagger.
 * Analyze reads the PennTreebank3 tokenization from the bag and tags each sentence's normalized
 * tokens as one sequence. It then provides the tags as one list per sentence, serialized, under
 * the POS_Tags name.
 */
using Common.Tagging;
using Microsoft.Research.Nlp.TextFilter.LanguageTools;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;

namespace Microsoft.Research.Nlp.Analyzers
{
    class CmmTreebankTagger: IAnalyzer
    {
        private CmmPosTagger m_tagger;

        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {

            public IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                // language is a static readonly field declared further down; it is initialised
                // before any factory member runs, so it holds "en" here.
                get { yield return Tuple.Create(language, name); }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new CmmTreebankTagger(Path.Combine(modelDir, "CmmTagger"));
            }
        }



        /// <summary>
        /// Complete constructor
        /// </summary>
        /// <param name="modelDir"></param>
        public CmmTreebankTagger(string modelDir)
        {
            m_tagger = new CmmPosTagger(Path.Combine(modelDir, "tagger_model.gz"), true);
        }

        /// <summary>
        /// Lets a caller reuse an already loaded tagger instead of reading the model file again.
        /// </summary>
        public CmmTreebankTagger(CmmPosTagger tagger)
        {
            m_tagger = tagger;
        }

        public IEnumerable<string> Languages { get { yield return language; } }
        private static readonly AnalysisName name = new AnalysisName("POS_Tags", "PennTreebank3", "cmm");
        private static readonly string language = "en";

        public IEnumerable<AnalysisName> Name { get { yield return name; } }


        public void Analyze(IAnalysisBag b)
        {
            // This needs the tokens variant named PennTreebank3, so an analyzer providing that
            // name must run first.
            var dTokenObject = StringSerialization.Deserialize<Tokenization>(b.Demand(new AnalysisName("Tokens", "PennTreebank3")));

            var data = new List<List<string>>();

            string[] sentence;
            foreach (Tokenization.Sentence s in dTokenObject)
            {
                // The tagger receives NormalizedToken values rather than raw text. It is called
                // once per sentence, so tagging context never crosses a sentence boundary.
                sentence = s.Tokens.Select(tok => tok.NormalizedToken).ToArray();
                data.Add(m_tagger.TagSequence(sentence).ToList());
            }
            
            b.Provide(name, StringSerialization.Serialize(data));
        }
    }
}
