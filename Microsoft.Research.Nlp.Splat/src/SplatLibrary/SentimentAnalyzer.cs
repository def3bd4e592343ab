/*
 * Classifies the sentiment of a whole input as one label with its probability, using a
 * maximum-entropy model loaded from sentiment.model in the model directory. Analyze trims the
 * input and hands it to SampleExtractor, which strips URL-like words, tokenizes, normalizes and
 * extracts unigram and bigram features. Classify then rewrites those features as a space-separated
 * event string and asks the model for a distribution over target labels. The label with the
 * highest probability is serialized as a SentimentResult. The model and the extractor pipeline are
 * both built in the constructor and reused for every call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ClassifierLib;
using Common.Collections;
using Common.MachineLearning;
using DataExtraction;
using ExtractorLib;
using TextFilter;
using Tokenizer;

namespace Microsoft.Research.Nlp.Analyzers
{
    class SentimentAnalyzer : IAnalyzer
    {
        static readonly AnalysisName name = new AnalysisName("Sentiment", "PosNeg", "MaxEntClassifier");
        SimpleMaxent m_classifier;
        SampleExtractor m_extractor;

        #region IAnalyzer Members

        public IEnumerable<string> Languages
        {
            get
            {
                yield return "en";
            }
        }

        public SentimentAnalyzer(string modelDir)
        {
            m_classifier = new SimpleMaxent();
            m_classifier.Load(Path.Combine(modelDir, "sentiment.model"));
            m_extractor = new SampleExtractor();
            m_extractor.Init();
        }

        public IEnumerable<AnalysisName> Name
        {
            get
            {
                yield return name;
            }
        }

        public void Analyze(IAnalysisBag b)
        {
            var input = b.Input.Trim();
            RawVector vec = m_extractor.Extract(input, "unknown");
            var probs = Classify(vec);
            // Argmax keeps the largest probability seen (p.Second) and, through Backtrace, the
            // TargetVocab index that came with it (p.First); the distribution {0: 0.2, 1: 0.8}
            // yields TargetVocab[1] with Probability 0.8.
            var argmax = new Argmax<double, int>();
            foreach (var p in probs)
                argmax.Update(p.Second, p.First);
           
            b.Provide(name, StringSerialization.Serialize(new SentimentResult { Classification = m_classifier.TargetVocab[argmax.Backtrace], Probability = argmax.Value }));
        }

        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            public IEnumerable<Tuple<String, AnalysisName>> Analyses
            {
                get
                {
                    yield return Tuple.Create("en", name);
                }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new SentimentAnalyzer(Path.Combine(modelDir, "Sentiment"));
            }
        }

        /// <summary>
        /// Only members marked DataMember take part in data-contract serialization, so both fields
        /// are written.
        /// </summary>
        [DataContract]
        public class SentimentResult
        {
            [DataMember]
            public string Classification;
            [DataMember]
            public double Probability;
        }

        #endregion

        /// <summary>
        /// Builds the string that the model's Event constructor reads: the fixed tokens "unknown"
        /// and "1" come first, then each feature key with a leading "bin_@" removed. Features
        /// bin_@good and bin_@not_bad give "unknown 1 good not_bad".
        /// </summary>
        public List<Pair<int, double>> Classify(RawVector rv)
        {
            var words = new List<string>();
            words.Add("unknown");
            words.Add("1");

           
            foreach (string feat in rv.Values.Keys)
            {
                string key = feat;
                if (feat.StartsWith("bin_@"))
                    key = feat.Substring(5);

                words.Add(key);
            }
            string input = string.Join(" ", words.ToArray());

            SimpleMaxent.Event ev = new SimpleMaxent.Event(input, m_classifier.TargetVocab,
                                                 m_classifier.BinaryFeatureVocab, m_classifier.RealValuedFeatureVocab);
            var ret = m_classifier.MEModel.Distribution(ev);
            return ret;
        }

        /// <summary>
        /// Init must run before Extract, because it creates the tokenizer and the data extractor,
        /// which start out null.
        /// </summary>
        class SampleExtractor
        {
            public UIState UI;
            DataExtractor de;
            SimpleTokenizer st;
            char[] blank;

            public void Init()
            {
                st = new SimpleTokenizer(true);
                UI = new ZeroUiState();
                de = new DataExtractor();
                de.b_doclevel = false;
                de.b_binary = false;

                // The extractor's default filter and extractor lists are emptied so that only the
                // pipeline added below runs.
                de.m_alPreFilterExtractors.Clear();
                de.m_alPostFilterExtractors.Clear();
                de.m_alFilters.Clear();

                var i1 = new NormalizeWhitespaceFilter();
                var i2 = new NormalizeQuote();
                var i3 = new NormalizeNumbersFilter();
                var i4 = new LowercaseFilter();

                // The composite applies the filters in the order they are added: whitespace,
                // quotes, numbers, then lowercasing.
                var Filter = new CompositeFilter();
                Filter.AddFilter(i1);
                Filter.AddFilter(i2);
                Filter.AddFilter(i3);
                Filter.AddFilter(i4);

                de.m_alFilters.Add(Filter);

                var ext1 = new MultipleNGramExtractorSentence();
                ext1.m_extractor_arg2 = new List<int>() { 1, 2 }; // unigram, bigram
                de.m_alPostFilterExtractors.Add(ext1);
            }

            public RawVector Extract(string str_in, string str_label)
            {
                // URL-like words are removed first, then '=' is replaced, and the tokens are
                // joined back with single spaces for the extractor.
                string str_new = RemoveURLs(str_in);
                str_new = str_new.Replace("=", "equalsign"); // in case we do 'ne=h', we need to defend this scenario
                var tokens = st.Tokenize(str_new);
                var buff_tok = string.Join(" ", tokens.ToArray());

                // Extract features
                RawVector rv = de.GetRawVectorFromSentence(buff_tok);
                return rv;
            }

            private string RemoveURLs(string text)
            {
                // blank is never assigned, so Split gets a null separator array, which
                // String.Split treats as splitting on whitespace. The text is lowercased first, so
                // the checks below are case-insensitive.
                string[] words = text.ToLowerInvariant().Split(blank, System.StringSplitOptions.RemoveEmptyEntries);

                StringBuilder sb = new StringBuilder();
                foreach (string word in words)
                {
                    // Ignore Internet URLs and email addresses
                    if (!word.StartsWith("http") && !word.Contains(".com") && !word.Contains("www."))
                    {
                        sb.Append(word);
                        sb.Append(" ");
                    }
                }
                // Each kept word is followed by a space, and Trim removes the last one; if every
                // word is dropped, the result is an empty string.
                return sb.ToString().Trim();
            }
        }
    }
}
