/*
 * Holds one analysis host shared by all services through a static field, created on the first
 * Initialize call. Each service instance keeps its own list of languages it has warmed up.
 * Initialize creates the host if needed, then calls OnInitialize once per language for that
 * instance, all under one static lock. CreateAnalysisBag needs the host, so Initialize must run
 * first.
 */
using System;
using System.Collections.Generic;
using Microsoft.Research.Nlp;

namespace LearningTools.Nlp.GrammarService
{
    public abstract class DorrovikSplatServiceBase : IGrammarService
    {
        private static IAnalysisHost _dorrovikSplatAnalysisHost;
        private readonly List<Language> _initializedLanguages = new List<Language>();

        /// <summary>
        /// Before any Initialize call the host is null, so this throws.
        /// </summary>
        protected static IAnalysisBag CreateAnalysisBag(Language lang, string text)
        {
            return _dorrovikSplatAnalysisHost.CreateAnalysis(DorrovikSplatLanguagesHelper.LanguageToName[lang], text);
        }

        protected bool IsInitialized(Language lang)
        {
            return _initializedLanguages.Contains(lang);
        }

        /// <summary>
        /// modelsDataPath only matters for the call that creates the host, and later values are
        /// ignored. The language is marked only after OnInitialize returns, so if the warm-up
        /// throws, the next call retries it.
        /// </summary>
        public void Initialize(Language lang, string modelsDataPath = null)
        {
            lock (InitializationLock)
            {
                if (_dorrovikSplatAnalysisHost == null)
                {
                    try
                    {
                        if (modelsDataPath != null)
                        {
                            _dorrovikSplatAnalysisHost = HostFactory.CreateHost(modelsDataPath);
                        }
                        else
                        {
                            _dorrovikSplatAnalysisHost = HostFactory.CreateHost();
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                if (!IsInitialized(lang))
                {
                    OnInitialize(lang, DorrovikSplatLanguagesHelper.InitializitionText[lang]);
                    _initializedLanguages.Add(lang);
                }
            }
        }

        protected virtual void OnInitialize(Language lang, string text)
        {
        }

        public IReadOnlyList<Language> SupportedLanguages { get; } = DorrovikSplatLanguagesHelper.SupportingLanguages;
        /// <summary>
        /// Static, so initialization is serialized across all service instances and subclasses.
        /// </summary>
        private static readonly object InitializationLock = new object();
    }
}
