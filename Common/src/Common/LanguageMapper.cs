/*
 * Turns a language string into a LanguageMap that wraps a CultureInfo. Each Try method first
 * checks that the string looks like its kind: three characters for an internal abbreviation, a
 * known culture name for an external one, and anything else for a full name. It then asks
 * LanguageInfoMapper and turns that call's ArgumentException into a false result. LanguageMap
 * equality and hashing go by culture name only, so maps built by separate lookups of one culture
 * match in sets and dictionaries.
 */
using System;
using System.Globalization;
using System.Linq;
using MachineTranslation.Training;

namespace Common
{
    /// <summary>
    /// Finds languages by their internal abbreviation (the Windows three-letter name, "ENU"), their external
    /// abbreviation (the culture name, "en-US") or their full name ("English (United States)"), through
    /// LanguageInfoMapper.
    /// </summary>
    public static class LanguageMapper
    {
        public class LanguageMap
        {
            public LanguageMap(CultureInfo culture)
            {
                Culture = culture;
            }

            public CultureInfo Culture { get; private set; }

            /// <summary>The language without its region ("en" for "en-US").</summary>
            public LanguageMap NeutralLang
            {
                // A neutral culture returns this same object. A specific culture gets a new map of
                // its Parent, which Equals counts as equal to any other map of that culture.
                get { return Culture.IsNeutralCulture ? this : new LanguageMap(Culture.Parent); }
            }

            public override bool Equals(object obj)
            {
                LanguageMap other = obj as LanguageMap;
                // Null or any other type gives false, and the name comparison is case-sensitive.
                return other != null && other.Culture.Name == Culture.Name;
            }

            public override int GetHashCode()
            {
                return Culture.Name.GetHashCode();
            }

            public override string ToString()
            {
                return Culture.Name;
            }
        }

        public class Mapper
        {
            public static readonly Mapper Instance = new Mapper();

            public LanguageMap FindLanguageByInternalAbbreviation(string s)
            {
                LanguageMap lm;
                if (!TryFindLanguageByInternalAbbreviation(s, out lm))
                    throw new ArgumentException("Unknown language abbreviation: " + s);
                return lm;
            }

            public bool TryFindLanguageByInternalAbbreviation(string s, out LanguageMap lm)
            {
                // Only the length is checked here: "ENU" goes on to LanguageInfoMapper, while "EN"
                // returns false at once.
                return TryFind(s, s.Length == 3, out lm);
            }

            public bool TryFindLanguageByExternalAbbreviation(string s, out LanguageMap lm)
            {
                return TryFind(s, s.Length != 3 && IsCultureName(s), out lm);
            }

            public bool TryFindLanguageByFullName(string s, out LanguageMap lm)
            {
                // A full name is any string that is neither three characters long nor a culture
                // name, so "English (United States)" qualifies.
                return TryFind(s, s.Length != 3 && !IsCultureName(s), out lm);
            }

            private static bool IsCultureName(string s)
            {
                // Scans every culture the platform knows on each call, ignoring case.
                return CultureInfo.GetCultures(CultureTypes.AllCultures).Any(ci => string.Equals(ci.Name, s, StringComparison.OrdinalIgnoreCase));
            }

            private static bool TryFind(string s, bool fKind, out LanguageMap lm)
            {
                lm = null;
                if (!fKind)
                    return false;
                try
                {
                    lm = new LanguageMap(LanguageInfoMapper.GetLanguageInfo(s).CultureInfo);
                    return true;
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
        }
    }
}
