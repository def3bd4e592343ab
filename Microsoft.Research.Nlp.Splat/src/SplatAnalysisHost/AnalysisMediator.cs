/*
 * Resolves analysis requests for one language by creating analyzers from registered factories only
 * when they are first needed, then keeping them for later requests. Factories and created
 * analyzers are both kept sorted by AnalysisName.CompareTo, so a request goes to the first match
 * in that order. Demand runs a cached analyzer if one matches. Otherwise it creates one from the
 * first matching factory and runs it, and it raises UndefinedAnalyzerException when neither step
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;

namespace Microsoft.Research.Nlp
{
    class AnalysisMediator
    {

        private List<KeyValuePair<AnalysisName, IAnalyzerFactory>> m_factories;
        /// <summary>
        /// A created analyzer appears once for each name it reports. Every one of those entries
        /// points to the same instance's Analyze method.
        /// </summary>
        private List<KeyValuePair<AnalysisName, Action<IAnalysisBag>>> m_analyzers;
        private string m_language;
        private string m_modelDir;
        public AnalysisMediator(string language, string modelDir)
        {
            m_language = language;
            m_modelDir = modelDir;
            m_factories = new List<KeyValuePair<AnalysisName, IAnalyzerFactory>>();
            m_analyzers = new List<KeyValuePair<AnalysisName, Action<IAnalysisBag>>>();
        }
        internal void RegisterAnalyzerFactory(AnalysisName n, IAnalyzerFactory f) 
        {
            m_factories.Add(new KeyValuePair<AnalysisName, IAnalyzerFactory>(n, f));
            m_factories.Sort((a, b) => a.Key.CompareTo(b.Key));
        }

        // The name a request goes to: that of the first factory that answers it, so that an analyzer giving the same
        // kind on the side (Tokens/NLPWIN beside AMR) does not take it; the request itself when no factory answers it.
        internal AnalysisName Answering(AnalysisName n)
        {
            return m_factories.Where(f => f.Key.IsInstantiationOf(n)).Select(f => f.Key).FirstOrDefault() ?? n;
        }

        internal void Demand(IAnalysisBag b, AnalysisName n)
        {
            // An analyzer created for an earlier request is reused instead of having the factory
            // build another.
            if (GetAnalysis(b, n)) return;
            if (InstantiateAnalyzers(n) && GetAnalysis(b, n)) return;
            throw new UndefinedAnalyzerException("Can't find analyzer to match request " + n);
        }

        private bool GetAnalysis(IAnalysisBag b, AnalysisName n)
        {
            foreach (var analyzer in m_analyzers)
            {
                if (analyzer.Key.IsInstantiationOf(n))
                {
                    analyzer.Value(b);
                    return true;
                }
            }
            return false;
        }

        private bool InstantiateAnalyzers(AnalysisName n)
        {
            foreach (var fact in m_factories)
            {
                if (fact.Key.IsInstantiationOf(n))
                {
                    Trace.TraceInformation("Creating analyzer from factory for type " + fact.Key);
                    // The model path is root/language, and each factory adds its own folder. For
                    // example, root "models" and language "en" give the BaseForms factory
                    // "models/en/BaseForms".
                    var a = fact.Value.CreateAnalyzer(m_language, Path.Combine(m_modelDir, m_language));
                    bool providedNeeded = false;
                    foreach (var name in a.Name)
                    {
                        if (name.IsInstantiationOf(n)) { providedNeeded = true; }
                        Trace.TraceInformation("Added analyzer for " + name);
                        m_analyzers.Add(new KeyValuePair<AnalysisName, Action<IAnalysisBag>>(name, a.Analyze));
                    }
                    m_analyzers.Sort((x, y) => x.Key.CompareTo(y.Key));
                    // All names are registered before this check, so the analyzer stays cached
                    // even when the exception is thrown.
                    if (!providedNeeded) throw new Exception("Factory said it would provide analysis but did not.");
                    Trace.TraceInformation("done creating.");
                    return true;
                }
            }
            return false;
        }

        internal IEnumerable<string> Analyzers()
        {
            return from p in m_factories select p.Key.ToString();
        }        
    }
}
