/*
 * Lookup tables for the grammar service, all keyed by Language except the last: five languages
 * mapped to two short names, sentence text for two languages, a two-item read-only list of
 * supported languages, and string tags mapped to PartOfSpeech values.
 */
using System.Collections.Generic;

namespace LearningTools.Nlp.GrammarService
{
    public class DorrovikSplatLanguagesHelper
    {
        /// <summary>
        /// Several regional variants share one name, so the mapping runs only one way: all three
        /// English variants give "en", and both French variants give "fr".
        /// </summary>
        public static readonly Dictionary<Language, string> LanguageToName = new Dictionary<Language, string> {
            { Languages.EnglishUnitedStates, "en" },
            { Languages.EnglishUnitedKingdom, "en" },
            { Languages.EnglishCanada, "en" },
            { Languages.FrenchFrance, "fr" },
            { Languages.FrenchCanada, "fr" },
        };

        /// <summary>
        /// Has entries only for the two English variants, so a lookup with any other language key
        /// throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<Language, string> InitializitionText = new Dictionary<Language, string> {
            { Languages.EnglishUnitedStates, "I am Learning Tool." },
            { Languages.EnglishUnitedKingdom, "I am Learning Tool." },
        };

        /// <summary>
        /// Wrapped with AsReadOnly, so callers cannot add or remove items through this reference.
        /// </summary>
        public static readonly IReadOnlyList<Language> SupportingLanguages = new List<Language> {
            Languages.EnglishUnitedStates,
            Languages.EnglishUnitedKingdom
        }.AsReadOnly();

        /// <summary>
        /// Covers four tags; a tag not listed here has no entry, and PartOfSpeech.Unknown is never
        /// produced by this table.
        /// </summary>
        public static readonly Dictionary<string, PartOfSpeech> PartsOfSpeech = new Dictionary<string, PartOfSpeech> {
            { "NN", PartOfSpeech.Noun },
            { "VB", PartOfSpeech.Verb },
            { "JJ", PartOfSpeech.Adjective },
            { "IN", PartOfSpeech.Preposition },
        };
    }
}
