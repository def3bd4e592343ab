// Stand-in for the TextFilter library (Microsoft.Research.Nlp.TextFilter and TextFilter), which no package registry serves.
// The POS tagger analyzer (CmmTreebankTagger) only imports its namespace Microsoft.Research.Nlp.TextFilter.LanguageTools
// and calls nothing in it, so this file only gives that namespace; the filters of the Sentiment analysis are in Filters.cs.
namespace Microsoft.Research.Nlp.TextFilter.LanguageTools
{
    internal static class NamespaceHolder
    {
    }
}
