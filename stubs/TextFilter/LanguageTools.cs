// Stand-in for the TextFilter library (Microsoft.Research.Nlp.TextFilter), which no package registry serves.
// The POS tagger analyzer (CmmTreebankTagger) only imports its namespace Microsoft.Research.Nlp.TextFilter.LanguageTools
// and calls nothing in it, so this stand-in only gives that namespace.
namespace Microsoft.Research.Nlp.TextFilter.LanguageTools
{
    internal static class NamespaceHolder
    {
    }
}
