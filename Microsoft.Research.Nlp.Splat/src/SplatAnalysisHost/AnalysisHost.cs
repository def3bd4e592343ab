/*
 * Discovers analyzer factories by composition from a catalog directory and groups them into one
 * mediator per language, then hands out analysis bags bound to those mediators. The constructor
 * fills _factories and registers every language and analysis-name pair that each factory reports.
 * A language's mediator is created on the first pair for that language. Lookups lowercase and trim
 * the language code, so "EN " and "en" reach the same mediator, and an unknown language raises
 * UnsupportedLanguageException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Microsoft.Research.Nlp
{
    public class AnalysisHost : IAnalysisHost
    {
        [ImportMany(typeof(IAnalyzerFactory))]
        private IEnumerable<IAnalyzerFactory> _factories;

        private string m_modelDir;

        /// <summary>
        /// Without a catalog directory, factories are looked up in the folder that holds the
        /// running assembly.
        /// </summary>
        public AnalysisHost(string modelDir) : this(modelDir, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))
        {
        }
        
        private Dictionary<string, AnalysisMediator> m_languageMediators = 
            new Dictionary<string,AnalysisMediator>();
        public AnalysisHost(string modelDir, string catalogDir)
        {
            m_modelDir = modelDir;
            var catalog = new SafeDirectoryCatalog(catalogDir);
            var container = new CompositionContainer(catalog);
            // Composition fills _factories from the catalog, and the loop below reads it, so this
            // call must come first.
            container.ComposeParts(this);

            foreach (var factory in _factories)
            {
                Trace.TraceInformation("Found factory " + factory.GetType().FullName);
                foreach (var analysis in factory.Analyses)
                {
                    Trace.TraceInformation("Registering " + analysis.Item1 + " " + analysis.Item2);
                    RegisterAnalyzerFactory(analysis.Item1, analysis.Item2, factory);
                }
            }
        }   
        public IEnumerable<string> Languages
        {
            get { return from p in m_languageMediators select p.Key; }
        }
        public IEnumerable<string> Analyzers(string language)
        {
            AnalysisMediator med;
            if (!m_languageMediators.TryGetValue(language.ToLower().Trim(), out med))
            {
                throw new UnsupportedLanguageException(language);
            }
            return med.Analyzers();
        }

        public IAnalysisBag CreateAnalysis(string language, string input)
        {
            AnalysisMediator med;
            if (!m_languageMediators.TryGetValue(language.ToLower().Trim(), out med))
            {
                throw new UnsupportedLanguageException(language);
            }
            return new AnalysisBag(input, med);
        }

        public void RegisterAnalyzerFactory(string language, AnalysisName name, IAnalyzerFactory a)
        {
            language = language.ToLower().Trim();
            language = language.ToLowerInvariant();
            AnalysisMediator med;
            if (!m_languageMediators.TryGetValue(language, out med))
            {
                // The mediator receives the root model directory and appends the language folder
                // when it creates analyzers.
                m_languageMediators[language] = med = new AnalysisMediator(language, m_modelDir);
            }
            med.RegisterAnalyzerFactory(name, a);
        }
    }
}
