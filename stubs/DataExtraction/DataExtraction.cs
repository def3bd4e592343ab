// Stand-in for the feature extraction libraries that the Sentiment analysis (SentimentAnalyzer) uses and that no
// registry serves: the tokenizer (Tokenizer), the data extractor and its feature vector (DataExtraction), the
// n-gram extractor (ExtractorLib) and the classifier's UI state (ClassifierLib). Only what the analyzer calls:
// a text is tokenized, run through the filters, and its n-grams become the features.
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Tokenizer
{
    public class SimpleTokenizer
    {
        private readonly bool m_fSplitPunctuation;

        /// <param name="fSplitPunctuation">Whether punctuation becomes tokens of its own.</param>
        public SimpleTokenizer(bool fSplitPunctuation)
        {
            m_fSplitPunctuation = fSplitPunctuation;
        }

        public List<string> Tokenize(string s)
        {
            var tokens = new List<string>();
            string pattern = m_fSplitPunctuation ? @"[\w#@]+(['\u2019]\w+)?|[^\w\s]" : @"\S+";
            foreach (Match m in Regex.Matches(s, pattern))
                tokens.Add(m.Value);
            return tokens;
        }
    }
}

namespace DataExtraction
{
    /// <summary>The features of a text and their values.</summary>
    public class RawVector
    {
        public Dictionary<string, double> Values = new Dictionary<string, double>();
    }

    public interface IExtractor
    {
        void Extract(string s, RawVector rv);
    }

    /// <summary>
    /// Turns a text into its features: the pre-filter extractors see the text as it is, the filters then
    /// normalize it and the post-filter extractors see the result.
    /// </summary>
    public class DataExtractor
    {
        public bool b_doclevel;
        public bool b_binary;
        public ArrayList m_alPreFilterExtractors = new ArrayList();
        public ArrayList m_alPostFilterExtractors = new ArrayList();
        public ArrayList m_alFilters = new ArrayList();

        public RawVector GetRawVectorFromSentence(string s)
        {
            var rv = new RawVector();
            foreach (IExtractor e in m_alPreFilterExtractors)
                e.Extract(s, rv);
            foreach (TextFilter.Filter f in m_alFilters)
                s = f.Apply(s);
            foreach (IExtractor e in m_alPostFilterExtractors)
                e.Extract(s, rv);
            return rv;
        }
    }
}

namespace ExtractorLib
{
    /// <summary>
    /// The n-grams of a sentence's space-separated tokens, for each n in m_extractor_arg2, as features
    /// (their tokens joined by "_") counting how often each occurs.
    /// </summary>
    public class MultipleNGramExtractorSentence : DataExtraction.IExtractor
    {
        public List<int> m_extractor_arg2 = new List<int> { 1 };

        public void Extract(string s, DataExtraction.RawVector rv)
        {
            string[] tokens = s.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (int n in m_extractor_arg2)
            {
                for (int i = 0; i + n <= tokens.Length; i++)
                {
                    string feature = string.Join("_", tokens, i, n);
                    double d;
                    rv.Values.TryGetValue(feature, out d);
                    rv.Values[feature] = d + 1;
                }
            }
        }
    }
}

namespace ClassifierLib
{
    /// <summary>Where a classifier reports its progress.</summary>
    public class UIState
    {
    }

    /// <summary>A UI state that reports nothing.</summary>
    public class ZeroUiState : UIState
    {
    }
}
