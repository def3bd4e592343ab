/*
 * Shared contract: advertise supported languages and load model data per language.
 */
using System.Collections.Generic;

namespace LearningTools.Nlp.GrammarService
{
    public interface IGrammarService
    {
        IReadOnlyList<Language> SupportedLanguages { get; }

        void Initialize(Language lang, string modelsDataPath);
    }
}
