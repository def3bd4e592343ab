/*
 * Maps each token to its base forms using a tab-separated word-to-base-form list, and publishes
 * the result as the English "Base Forms" analysis. The constructor loads the list from the model
 * directory once, and it must finish before any Analyze call. Analyze demands the Tokens analysis
 * from the bag, looks up each lowercased raw token, and provides one list of index-tagged strings
 * per sentence. The nested factory is exported for composition and appends a BaseForms folder to
 * the model directory it is given.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;

namespace Microsoft.Research.Nlp.Analyzers
{
    public class BaseFormsAnalyzer : IAnalyzer
    {
        /// <summary>
        /// Maps a lowercased word to its set of lowercased base forms. A word listed on several
        /// lines keeps all of its forms, and a pair that appears twice is stored once because of
        /// the set.
        /// </summary>
        private Dictionary<string, HashSet<string>> m_derivDict;
        private string m_derivFile = @"deriv-forms-LDC-GW.txt";


        public BaseFormsAnalyzer(string langauge, string modelDir)
        {
            m_derivDict = new Dictionary<string, HashSet<string>>();
            LoadFile(Path.Combine(modelDir, m_derivFile));
        }

        private void LoadFile(string derivFile)
        {
            foreach (var line in Common.IO.FileEnum.GetLines(derivFile))
            {
                var parts = line.Split(new char[] { '\t' });
                // Lines that do not split into exactly two tab-separated fields are skipped
                // without any message, including blank lines and lines with a third field.
                if (parts.Length == 2)
                {
                    var word = parts[0].ToLower();
                    var baseForm = parts[1].ToLower();
                    HashSet<string> baseForms;
                    if (!m_derivDict.TryGetValue(word, out baseForms))
                    {
                        m_derivDict[word] = new HashSet<string>();
                    }
                    m_derivDict[word].Add(baseForm);
                }
            }

        }






        private static readonly AnalysisName name = new AnalysisName("Base Forms", "LexToDeriv", "DerivFormsC#");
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
            public IEnumerable<System.Tuple<string, AnalysisName>>  Analyses
            {
                get { yield return Tuple.Create<string, AnalysisName>("en", name); }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new BaseFormsAnalyzer(language, Path.Combine(modelDir, "BaseForms"));
            }
        }

        public void Analyze(IAnalysisBag b)
        {
            var tokenization = StringSerialization.Deserialize<Tokenization>(b.Demand(new AnalysisName("Tokens")));
            var analysis = new List<List<string>>();
            for (int i = 0; i < tokenization.Count; i++)
            {
                List<string> sent = new List<string>();
                for(int j=0; j < tokenization[i].Tokens.Count;j++)
                {
                    var t = tokenization[i].Tokens[j].RawToken.ToLower();
                    HashSet<string> bform;
                    if(m_derivDict.TryGetValue(t, out bform)){
                        foreach(var b1 in bform){
                            // A token with several base forms yields several entries that share
                            // its index j, so a sentence's list can be longer than its token
                            // count. For example, token 2 "Running" with base form "run" gives
                            // "2-run".
                            sent.Add(string.Format("{0}-{1}", j,b1));
                        }
                    }
                    else{
                        // A token that is not in the dictionary passes through lowercased, so
                        // "The" at index 0 becomes "0-the".
                        sent.Add(string.Format("{0}-{1}", j,t));
                    }
                }
                analysis.Add(sent);
            }
            b.Provide(name, StringSerialization.Serialize(analysis));
        }
    }
}
