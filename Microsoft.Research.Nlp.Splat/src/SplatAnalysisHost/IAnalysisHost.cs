using System.Collections.Generic;

namespace Microsoft.Research.Nlp
{
    /// <summary>
    /// Holds the analyzers found for each language and starts the analysis of an input.
    /// </summary>
    public interface IAnalysisHost
    {
        IAnalysisBag CreateAnalysis(string language, string input);

        IEnumerable<string> Languages { get; }

        /// <summary>
        /// The names of the analyses that can be demanded for this language.
        /// </summary>
        IEnumerable<string> Analyzers(string language);
    }
}
