/*
 * Lemmatizes tokens by looking up each token and its POS tag in a table loaded from a
 * tab-separated file. Each line of the file maps a (token, tag) key to a (lemma, second field)
 * value. Analyze pairs every token with the tag at the same sentence and position. It tries the
 * exact token first, then its lowercased form, and keeps the raw token if neither is found. The
 * result is one lemma list per sentence.
 */
using Common.Collections;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;

namespace Microsoft.Research.Nlp.Analyzers
{
    public class LemmaAnalyzer : IAnalyzer
    {
        Dictionary<Pair<string, string>, Pair<string, string>> m_lemmaDict;
        public LemmaAnalyzer(string modelDir)
        {
            LoadFile(Path.Combine(modelDir, "lemmas.txt"));
        }

        void LoadFile(string lemmaFile)
        {
            m_lemmaDict = new Dictionary<Pair<string, string>, Pair<string, string>>();
            using (var sr = new StreamReader(lemmaFile))
            {
                string s;
                // Reading stops at end of file or at the first empty line, so entries after a
                // blank line are never loaded.
                while (!string.IsNullOrEmpty(s = sr.ReadLine()))
                {
                    // Each line needs at least four tab-separated fields; a line with fewer throws
                    // on the index.
                    string[] fields = s.Split('\t');
                    Pair<string, string> tmp;
                    Pair<string, string> t = new Pair<string, string>(fields[0], fields[1]);
                    // When a key appears more than once, the first entry is kept and later ones
                    // are ignored.
                    if (!m_lemmaDict.TryGetValue(t, out tmp))
                    {
                        m_lemmaDict.Add(t, new Pair<string, string>(fields[2], fields[3]));
                    }
                }
            }
        }

        static readonly AnalysisName name = new AnalysisName("Lemmas", "LexToLemma", "LemmatizerC#");

        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            public IEnumerable<Tuple<string, AnalysisName>> Analyses { get { yield return Tuple.Create("en", name); } }
            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                // The factory adds a "Lemmas" subfolder, so the table is read from
                // modelDir/Lemmas/lemmas.txt.
                return new LemmaAnalyzer(Path.Combine(modelDir, "Lemmas"));
            }
        }

        public IEnumerable<string> Languages { get { yield return "en"; } }

        public IEnumerable<AnalysisName> Name { get { yield return name; } }

        public void Analyze(IAnalysisBag b)
        {
            var t = StringSerialization.Deserialize<Tokenization>(b.Demand(new AnalysisName("Tokens")));
            var tags = StringSerialization.Deserialize<List<List<string>>>(b.Demand(new AnalysisName("POS_Tags")));

            var lemmas = new List<List<string>>();
            for (int i = 0; i < t.Count; i++)
            {
                var perSentenceLemmas = new List<string>();
                for (int j = 0; j < t[i].Tokens.Count; j++)
                {
                    var tok = t[i].Tokens[j].RawToken;
                    // The tags must match the tokens, with the same sentence count and the same
                    // token count per sentence, or this index fails.
                    var tag = tags[i][j];
                    Pair<string, string> lemma;
                    if (m_lemmaDict.TryGetValue(new Pair<string, string>(tok, tag), out lemma))
                    {
                        perSentenceLemmas.Add(lemma.First);
                    }
                    else if (m_lemmaDict.TryGetValue(new Pair<string, string>(tok.ToLower(), tag), out lemma))
                    {
                        perSentenceLemmas.Add(lemma.First);
                    }
                    else
                    {
                        // The fallback keeps the token's original casing.
                        perSentenceLemmas.Add(tok);
                    }
                }
                lemmas.Add(perSentenceLemmas);
            }
            b.Provide( name, StringSerialization.Serialize(lemmas));
        }
    }
}
