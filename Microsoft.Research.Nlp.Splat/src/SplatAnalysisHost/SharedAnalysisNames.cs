namespace Microsoft.Research.Nlp
{
    /// <summary>
    /// Names of the analyses many analyzers build on.
    /// </summary>
    public static class SharedAnalysisNames
    {
        /// <summary>The sentences and their Penn Treebank tokens.</summary>
        public static readonly AnalysisName Tokens = new AnalysisName("Tokens", "PennTreebank3");

        /// <summary>The Penn Treebank constituency tree of each sentence.</summary>
        public static readonly AnalysisName PennParser = new AnalysisName("Constituency_Tree", "PennTreebank3");
    }
}
