// Stand-in for the text filters of the TextFilter library that the Sentiment analysis (SentimentAnalyzer) runs
// before extracting its features: each turns a text into a normalized text.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TextFilter
{
    public abstract class Filter
    {
        public abstract string Apply(string s);
    }

    /// <summary>Runs of white space become one space; the ends are trimmed.</summary>
    public class NormalizeWhitespaceFilter : Filter
    {
        public override string Apply(string s)
        {
            return Regex.Replace(s, @"\s+", " ").Trim();
        }
    }

    /// <summary>Curly and doubled quotes become straight ones.</summary>
    public class NormalizeQuote : Filter
    {
        public override string Apply(string s)
        {
            return Regex.Replace(Regex.Replace(s, "[\u2018\u2019`]", "'"), "[\u201C\u201D]|''", "\"");
        }
    }

    /// <summary>Every number becomes the token "#num".</summary>
    public class NormalizeNumbersFilter : Filter
    {
        public override string Apply(string s)
        {
            return Regex.Replace(s, @"\d+([.,]\d+)*", "#num");
        }
    }

    public class LowercaseFilter : Filter
    {
        public override string Apply(string s)
        {
            return s.ToLowerInvariant();
        }
    }

    /// <summary>The filters added, run in turn.</summary>
    public class CompositeFilter : Filter
    {
        private readonly List<Filter> m_filters = new List<Filter>();

        public void AddFilter(Filter f)
        {
            m_filters.Add(f);
        }

        public override string Apply(string s)
        {
            foreach (Filter f in m_filters)
                s = f.Apply(s);
            return s;
        }
    }
}
