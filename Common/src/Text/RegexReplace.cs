/*
 * Applies one precompiled, culture-invariant pattern and its replacement to strings. The ref
 * overload sets fChanged to whether the pattern matched, which is true even if the replacement
 * leaves the text the same.
 */
using System;
using System.Text.RegularExpressions;
using Common.IO;

namespace Common.Text {
    public class RegexReplace {
        protected Regex m_regex;
        protected string m_sReplace;

        public RegexReplace(string sRegex, string sReplaced) {
            m_regex = new Regex(sRegex, RegexOptions.Compiled | RegexOptions.CultureInvariant);
            m_sReplace = sReplaced;
        }

        public string Replace(string s) {
            bool b = false;
            return Replace(s, ref b);
        }

        public string Replace(string s, ref bool fChanged) {
            fChanged = m_regex.IsMatch(s);
            if (!fChanged)
                return s;

            return m_regex.Replace(s, m_sReplace);
        }
    }
}
