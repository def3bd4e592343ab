using System.Collections.Generic;
using System.Collections.ObjectModel;

using LanguageCode = System.String;

namespace LearningTools.Nlp {

    /// <summary>
    /// A class for identifying natural languages. Generally corresponds to ISO language codes,
    /// although technically the Linguistic code should also contain a region code. We're not quite
    /// that precise to date.
    /// </summary>
    /// <remarks>
    /// See http://en.wikipedia.org/wiki/IETF_language_tag
    /// </remarks>
    public class Language {

        public readonly LanguageCode Name;

        /// <summary>
        /// Equals is not overridden, so two instances with the same code compare unequal; reuse the
        /// Languages fields.
        /// </summary>
        public Language(LanguageCode name) {
            Name = name;
        }

        public override string ToString() {
            return Name;
        }

    }

    /// <summary>
    /// Contains commonly used natural languages.
    /// </summary>
    public static class Languages {

        public static readonly Language
            EnglishCanada        = new Language("en_ca"),
            EnglishUnitedKingdom = new Language("en_gb"),
            EnglishUnitedStates  = new Language("en_us"),
            FrenchCanada         = new Language("fr_ca"),
            FrenchFrance         = new Language("fr_fr");

        /// <summary>
        /// Static fields initialize in textual order, so keep this and CodeToLanguage below the
        /// fields above, or they would capture nulls.
        /// </summary>
        public static readonly IReadOnlyCollection<Language> All = new ReadOnlyCollection<Language>(new List<Language>() {
            EnglishCanada,
            EnglishUnitedKingdom,
            EnglishUnitedStates,
            FrenchCanada,
            FrenchFrance
        });

        /// <summary>
        /// Keys are Name via ToString and match case-sensitively, so "en-CA" misses "en_ca". A
        /// duplicate code would silently overwrite the earlier entry.
        /// </summary>
        public static readonly Dictionary<string, Language> CodeToLanguage = new Dictionary<string, Language>() {
            [EnglishCanada.ToString()] = EnglishCanada,
            [EnglishUnitedKingdom.ToString()] = EnglishUnitedKingdom,
            [EnglishUnitedStates.ToString()] = EnglishUnitedStates,
            [FrenchCanada.ToString()] = FrenchCanada,
            [FrenchFrance.ToString()] = FrenchFrance
        };

    }

}
