using System;
using System.Collections.Generic;

namespace Common.Text
{
    public static class SpecialScripts
    {
        /// <summary>
        /// Keyed by three-letter language code using the default, case-sensitive string comparer.
        /// </summary>
        private static readonly Dictionary<string, HashSet<Unicode.Script>> s_AllowedScripts = new Dictionary<string, HashSet<Unicode.Script>>();

        private static readonly HashSet<Unicode.Script> s_KnownScripts = new HashSet<Unicode.Script>();

        private static void RegisterScripts(string tla, params Unicode.Script[] scripts)
        {
            s_AllowedScripts[tla] = new HashSet<Unicode.Script>(scripts);
            s_KnownScripts.UnionWith(scripts);
        }

        static SpecialScripts()
        {
            // CHS, CHT and JPN all include Han, so Han text can match more than one code.
            RegisterScripts("ARA", Unicode.Script.Arabic);
            RegisterScripts("CHS", Unicode.Script.Han);
            RegisterScripts("CHT", Unicode.Script.Han);
            RegisterScripts("JPN", Unicode.Script.Han, Unicode.Script.Hiragana, Unicode.Script.Katakana);
            RegisterScripts("KOR", Unicode.Script.Hangul);
            RegisterScripts("HEB", Unicode.Script.Hebrew);
            RegisterScripts("HIN", Unicode.Script.Devanagari);
            RegisterScripts("THA", Unicode.Script.Thai);
            RegisterScripts("RUS", Unicode.Script.Cyrillic);
        }

        public static bool IsSpecialLang(string TLA, out HashSet<Unicode.Script> s)
        {
            s = null;
            if (String.IsNullOrEmpty(TLA))
            {
                return false;
            }
            return s_AllowedScripts.TryGetValue(TLA, out s);
        }

        /// <summary>
        /// Returns the first code whose script set fits the phrase, or null. Dictionary enumeration
        /// order is not guaranteed, so checking CHS explicitly makes it win over CHT and JPN
        /// whenever it matches.
        /// </summary>
        public static string IsAnyScript(this string phrase)
        {
            // Until Win7 gets all Unicode 6.0 in general chars, there are some characters which are still considered "unknown".
            //  Among them, many of the 39 "Middle dot specials", which are sometimes left floating on their own by the caseconv.  So to make sure we don't mistake
            //  a capitalized middle dot to be proper German,  we'll check Chinese first.
            if (Unicode.IsThisScript(phrase, s_AllowedScripts["CHS"], false))
            {
                return ("CHS");
            }
            foreach (KeyValuePair<string, HashSet<Unicode.Script>> kvp in s_AllowedScripts)
            {
                if (Unicode.IsThisScript(phrase, kvp.Value, false))
                {
                    return kvp.Key;
                }
            }
            return null;
        }

        public static HashSet<Unicode.Script> GetAllowedScripts(this string tla)
        {
            HashSet<Unicode.Script> ret;
            // defaulting to null is intentional

            s_AllowedScripts.TryGetValue(tla, out ret);

            // A missing code returns null. A null tla throws from TryGetValue, whereas
            // IsSpecialLang returns false for it.
            return ret;
        }
    };
}
