/*
 * Drops stop words from an existing tokenization. The exported factory points the analyzer at a
 * ContentWords model folder, and the constructor loads that folder's stopwords.txt once. Each
 * Analyze call reads the serialized Tokens analysis from the bag and provides, under the
 * ContentWords name, one list of surviving words per sentence.
 */
using System;
using System.Collections.Generic;
using Microsoft.Research.Nlp;
using Microsoft.Research.Nlp.Analyzers;
using System.IO;
using Common.Indexing;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using Common; 

namespace Microsoft.Research.Nlp.Analyzers
{
    public class ContentWordAnalyzer : IAnalyzer
    {

        private StopWordList _stopWords;
        public ContentWordAnalyzer(String modelDir)
        {
            _stopWords = new StopWordList(Path.Combine(modelDir, "stopwords.txt")); 
        }

        public IEnumerable<string> Languages { get { yield return "en"; } }
        private static readonly AnalysisName name = new AnalysisName("ContentWords", "ExcludeStopWords", "LookUpTableC#");

        public IEnumerable<AnalysisName> Name { get { yield return name; } }


        public void Analyze(IAnalysisBag b)
        {
            var dTokenObject = StringSerialization.Deserialize<Tokenization>(b.Demand(new AnalysisName("Tokens")));
            var data = new List<List<string>>();

            for (int i = 0; i < dTokenObject.Count; i++)
            {
                var content_words = new List<string>(); 
                for (int j = 0; j < dTokenObject[i].Tokens.Count; j++)
                {
                    // The stop-word check uses the lowercased form, so a capitalised stop word at
                    // a sentence start is dropped too. Kept words are still added in their
                    // original casing.
                    String word = dTokenObject[i].Tokens[j].RawToken.ToLower(); 
                    if (!_stopWords.IsStopWord(word))
                    {
                        content_words.Add(dTokenObject[i].Tokens[j].RawToken); 
                    }
                }

                // A sentence that loses every token still adds an empty list, so the outer list
                // stays index-aligned with the tokenization's sentences.
                data.Add(content_words);
            }

            b.Provide(name, StringSerialization.Serialize(data));
        }

        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {

            public IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get { yield return Tuple.Create("en", name); }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                // modelDir plus ContentWords becomes the constructor's folder, so the stop-word
                // file is read from modelDir/ContentWords/stopwords.txt.
                return new ContentWordAnalyzer(Path.Combine(modelDir, "ContentWords")); 
            }



        }
    }
}
