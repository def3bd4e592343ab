/*
 * Stems the words of an existing tokenization with a Porter stemmer. Analyze reads the "Tokens"
 * analysis from the bag and stems each token's raw text. It then provides a list of stemmed words
 * per sentence, in the tokenization's sentence and token order. The exported factory ignores its
 * language and model directory and always builds a new analyzer.
 */
namespace Microsoft.Research.Nlp.Analyzers
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;

    using PorterLib;

    /// <summary>
    /// An analyzer that takes tokenized text and produces stemmed text.
    /// </summary>

    internal class PorterStemmerAnalyzer : IAnalyzer
    {
        private static readonly AnalysisName name = new AnalysisName("Stemmer", "PorterStemmer", "PorterStemmerC#");
        /// <summary>
        /// One stemmer instance per analyzer, initialized in the constructor before any StemWord
        /// call.
        /// </summary>
        private PorterStemmer m_stemmer = new PorterStemmer();

        internal PorterStemmerAnalyzer()
        {
            m_stemmer.Init();
        }

        [Export(typeof(IAnalyzerFactory))]
        private class Factory : IAnalyzerFactory
        {
            #region IAnalyzerFactory Members

            public IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get { yield return Tuple.Create("en", name); }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new PorterStemmerAnalyzer();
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
            get { yield return name; }
        }

        public void Analyze(IAnalysisBag b)
        {
            // Fails at this point if the bag cannot supply a tokenization, so a tokenizer must run
            // first.
            var tokens = StringSerialization.Deserialize<Tokenization>(b.Demand(new AnalysisName("Tokens")));
            var res = new List<List<string>>();
            foreach (Tokenization.Sentence sentence in tokens)
            {
                var stemmedSent = new List<string>();
                foreach (Tokenization.TokenInfo t in sentence.Tokens)
                {
                    stemmedSent.Add(this.m_stemmer.StemWord(t.RawToken));
                }

                res.Add(stemmedSent);
            }

            // The inner lists match the tokenization one-to-one, so a sentence with no tokens
            // yields an empty list.
            b.Provide(PorterStemmerAnalyzer.name, StringSerialization.Serialize(res));
        }

        #endregion
    }    
}
