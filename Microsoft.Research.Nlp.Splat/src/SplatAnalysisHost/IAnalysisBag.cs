namespace Microsoft.Research.Nlp
{
    /// <summary>
    /// The analyses of one input: analyzers Demand what they need and Provide what they make.
    /// </summary>
    public interface IAnalysisBag
    {
        /// <summary>
        /// The text under analysis. Sentence and token offsets index into it.
        /// </summary>
        string Input { get; }

        /// <summary>
        /// Runs a needed analyzer first if its analysis is not yet in the bag.
        /// </summary>
        string Demand(AnalysisName n);

        void Provide(AnalysisName n, string value);
    }
}
