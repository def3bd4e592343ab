/*
 * Holds one input text and the analyses computed for it, and fills in missing ones on demand
 * through the language's mediator. Demand first turns the request into the name of the factory
 * that answers it, then returns a stored analysis that instantiates that name. If none is stored,
 * it asks the mediator to run an analyzer, which stores its result here through Provide, and then
 * searches again.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.Research.Nlp
{
    internal class AnalysisBag : IAnalysisBag
    {
        public string Input { get; set; }

        /// <summary>
        /// Entries are kept in the order they were provided. Demand returns the first match, so an
        /// earlier entry wins over a later one that instantiates the same name.
        /// </summary>
        internal List<KeyValuePair<AnalysisName, string>> m_analyses;
        internal AnalysisMediator m_med;

        public string Demand(AnalysisName n)
        {
            AnalysisName impl;
            return Demand(n, out impl);
        }
        public string Demand(AnalysisName n, out AnalysisName implementation)
        {
            n = m_med.Answering(n);

            foreach (var analysis in m_analyses)
            {
                if (analysis.Key.IsInstantiationOf(n))
                {
                    implementation = analysis.Key;
                    return analysis.Value;
                }
            }

            m_med.Demand(this, n);

            foreach (var analysis in m_analyses)
            {
                if (analysis.Key.IsInstantiationOf(n))
                {
                    implementation = analysis.Key;
                    return analysis.Value;
                }
            }
            throw new InvalidOperationException("Failed to provide instantiation!");
        }

        public void Provide(AnalysisName n, string value)
        {
            m_analyses.Add(new KeyValuePair<AnalysisName, string>(n, value));
        }

        internal AnalysisBag(string input, AnalysisMediator med)
        {
            Input = input;
            m_med = med;
            m_analyses = new List<KeyValuePair<AnalysisName, string>>();
        }
    }
}
