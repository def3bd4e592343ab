/*
 * Static string helpers for tag balancing, language codes, capitalization, escaping, accent
 * removal, cleaning odd characters and culture-sensitive substring search. The static constructor
 * builds the tag regex and m_map, which folds fullwidth letters and digits to ASCII and space,
 * separator and control characters to ' '. IsAnySpace, SplitIntoWords and RemoveWeirdChars all
 * read that map.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Common.Text {
    public static class StringExtras {

        public static Regex s_A0Tag;
        public static Regex s_space;

        private static readonly Dictionary<char, char> m_map = new Dictionary<char, char>();
        public static readonly Regex escHex = new Regex(@"\\0[xX]([0-9a-fA-F]{4,4})", RegexOptions.Compiled);
        public static readonly string szEscapeChars = "\\|/ \"";

        /// <summary>
        /// A tag with a leading slash closes one level, and any other tag, including one with only
        /// a trailing slash, opens a level and adds one to n. A close with nothing open sets n to
        /// -2, and levels left open set n to -1; in both cases the input comes back unchanged.
        /// Otherwise each tag letter becomes 'c' and the tag is padded with spaces, so "&lt;b
        /// 12&gt;x&lt;/b12&gt;" gives n = 1 and " &lt;c12&gt; x &lt;/c12&gt; ".
        /// </summary>
        public static string SentMatchTags(string sInput, out int n) {
            n = 0;
            MatchCollection sent_mc = s_A0Tag.Matches(sInput);
            int lvl = 0;
            string sOutput;

            foreach (Match m in sent_mc) {
                string val = m.Groups[1].Value;

                if (!string.IsNullOrEmpty(val)) {
                    // CloseTagMarker below
                    if (lvl == 0) {
                        // End-tag without a matching start-tag
                        n = -2;
                        return sInput;
                    }
                    lvl--;
                } else {
                    lvl++;
                    n++;
                }
            }

            if (lvl != 0) {
                n = -1;
                return sInput;
            }

            sOutput = s_A0Tag.Replace(sInput, " <$1c$3$4> ");

            return sOutput;
        }

        /// <summary>
        /// Uppercases with the invariant culture, so "eng" becomes "ENU"; any other code comes back
        /// only uppercased.
        /// </summary>
        public static string NormalizeTLA(this string TLA) {
            TLA = TLA.ToUpperInvariant();

            if (TLA.Equals("ZHI"))
                TLA = "CHS";
            if (TLA.Equals("ENG") || TLA.Equals("ENZ") || TLA.Equals("ENC") || TLA.Equals("ENW"))
                TLA = "ENU";

            return TLA;
        }

        /// <summary>
        /// With checkRus, "you" and "your" in any case are lowercased whole, so "You" gives "you".
        /// Otherwise only a lowercase char at idx is uppercased, so ("hello", 0) gives "Hello".
        /// </summary>
        public static string MakeCap(string s, int idx, bool checkRus, CultureInfo TgtCulture) {
            if (string.IsNullOrEmpty(s) || idx < 0 || idx >= s.Length)
                return s;

            // check for "you"/"your"
            if (checkRus) {
                if (string.Compare(s, "you", true, TgtCulture) == 0 ||
                    string.Compare(s, "your", true, TgtCulture) == 0)
                    return s.ToLower(TgtCulture);
            }

            if (char.IsLower(s[idx])) {
                char cTmp = char.ToUpper(s[idx], TgtCulture);
                s = s.Remove(idx, 1);
                s = s.Insert(idx, cTmp.ToString());
            }

            return s;
        }

        /// <summary>
        /// Runs once before any member is used, so s_A0Tag and m_map are ready for every method.
        /// Later assignments overwrite earlier ones.
        /// </summary>
        static StringExtras() {
            s_A0Tag = new Regex(@"<\s*(/?)\s*([a-zA-Z])\s*([0-9]+)\s*(/?)>", RegexOptions.Compiled);
            s_space = new Regex(@"\s+", RegexOptions.Compiled);

            // Create mapping for fullwidth multiscript characters
            for (char ch = 'ａ'; ch <= 'ｚ'; ch++)
                m_map[ch] = (char)(ch - 'ａ' + 'a');
            for (char ch = 'Ａ'; ch <= 'Ｚ'; ch++)
                m_map[ch] = (char)(ch - 'Ａ' + 'A');
            for (char ch = '０'; ch <= '９'; ch++)
                m_map[ch] = (char)(ch - '０' + '0');

            // Create map for spaces to ' '
            {
                char[] c = { (char)32, (char)0x00A0 /* NO-BREAK SPACE */, (char)0x202F /* NARROW NO-BREAK SPACE */, (char)0x205F /* MEDIUM MATHEMATICAL SPACE */, (char)0x3000 /* IDEOGRAPHIC SPACE */, (char)0xFEFF /* ZERO WIDTH NO-BREAK SPACE */, (char)0x1680, (char)0x180E, (char)0x2060 /* WORD JOINER */ };
                foreach (char ch in c)
                    m_map[ch] = ' ';
                for (char ch = (char)0x2000; ch <= (char)0x200B; ch++)
                    m_map[ch] = ' ';
            }

            // control totally
            for (char ch = (char)0; ch < '!'; ch++)
                m_map[ch] = ' ';
            // Uses an int counter, because a char loop ending at 0xFFFF would wrap around and
            // never stop.
            for (int ch = 0xFFF0; ch <= 0xFFFF; ch++)
                m_map[(char)ch] = ' ';
            for (int i = (int)'!'; i < 0xFFF0; i++) {
                char ch = (char)i;
                if (!char.IsSurrogate(ch))
                    if (char.IsControl(ch) || char.IsSeparator(ch) || char.IsWhiteSpace(ch))
                        m_map[ch] = ' ';
            }

            // digits
            {
                // indic
                char ch1 = (char)0x0966;
                char ch2 = (char)'0';
                // Maps ten consecutive code points from 0x0966 to '0' through '9'.
                for (byte j = 0; j < 10; j++)
                    m_map[(char)(ch1 + j)] = (char)(ch2 + j);
            }
        }

        /// <summary>
        /// Each char in szEscapeChars and each C1 control (128 to 159) becomes \0x and four
        /// lowercase hex digits, so a space becomes \0x0020. Since the backslash itself is escaped,
        /// UnEscapeString restores the exact input.
        /// </summary>
        public static string EscapeString(string s) {
            // escape the special characters and C1 control characters
            StringBuilder sb = new StringBuilder();
            foreach (char c in s) {
                if (szEscapeChars.IndexOf(c) >= 0 || (c >= 128 && c < 160)) {
                    int i = (int)c;
                    sb.Append(string.Format(@"\0x{0:x4}", i));
                } else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        public static string UnEscapeString(string s) {
            StringBuilder sb = new StringBuilder();
            int slop = 0;
            // slop marks the end of the last match, and the text between matches is copied as it
            // is. Each \0xHHHH becomes one char, so "a\0x0020b" gives "a b".
            foreach (Match m in escHex.Matches(s)) {
                string sub = s.Substring(slop, m.Groups[0].Index - slop);
                sb.Append(sub);
                char c = (char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber);
                sb.Append(c);
                slop = m.Groups[0].Index + m.Groups[0].Length;
            }
            if (slop < s.Length) {
                sb.Append(s.Substring(slop, s.Length - slop));
            }
            s = sb.ToString();
            return s;
        }

        /// <summary>
        /// Removes accents from a string
        /// </summary>
        public static string RemoveAccents(string input) {
            // Compatibility decomposition splits accented letters into a base char plus marks, and
            // the loop drops the marks, so "é" gives "e".
            String src2 = input.Normalize(NormalizationForm.FormKD);
            char[] chars = new char[src2.Length];
            int charLen = 0;
            foreach (char ch in src2) {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) {
                    chars[charLen++] = ch;
                }
            }

            return new string(chars, 0, charLen);
        }

        public static bool CheckSurrogate(string s) {
            // Fails at the first surrogate that is not a high half directly followed by a low
            // half; the low half of each valid pair is skipped. An empty string passes.
            for (int i = 0; i < s.Length; i++) {
                if (Char.IsSurrogate(s[i])) {
                    if (i + 1 < s.Length && Char.IsSurrogatePair(s[i], s[i + 1]))
                        i++;
                    else
                        return false;
                }
            }
            return true;
        }

        public static string[] SplitIntoWords(string word) {
            // Mapping first lets the split also break on chars such as 0xFEFF and 0x2060, which
            // the null-separator split alone keeps.
            char[] chars = word.Select(e => IsAnySpace(e) ? ' ' : e).ToArray();
            word = new string(chars);
            return word.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// All four are also mapped to ' ' in m_map, so IsAnySpace is true for them too.
        /// </summary>
        public static bool NobreakSpace(char c) {
            switch (c) {
                case (char)0x00A0: /* NO-BREAK SPACE */
                case (char)0x202F: /* NARROW NO-BREAK SPACE */   
                case (char)0x2060: /* WORD JOINER */
                case (char)0xFEFF: /* ZERO WIDTH NO-BREAK SPACE */	
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsAnySpace(char c) {
            if (m_map.ContainsKey(c))
                c = m_map[c];
            return c == ' ';
        }

        /// <summary>
        /// Removes characters from the the non-latin-character-scripts from the string
        /// which are (likely to be) near-invalid 8859-1 (Latin-1) characters
        /// </summary>
        public static string RemoveWeirdChars(string sInput) {
            if (String.IsNullOrEmpty(sInput))
                return "";

            // The result is indexed by char position. A char whose entry is 0 becomes a space.
            Unicode.Script[] chars = Unicode.GetScripts(sInput);

            char[] chOutput = new char[sInput.Length];
            int output_len = 0;

            for (int j = 0; j < sInput.Length; j++) {
                char c = (chars[j] == 0) ? ' ' : sInput[j];

                if (c != ' ' && m_map.ContainsKey(c))
                    c = m_map[c];

                if (c == ' ') {
                    if (output_len > 0 && chOutput[output_len - 1] != ' ')
                        chOutput[output_len++] = ' ';
                    continue;
                }

                chOutput[output_len++] = c;
            }

            // Remove the trailing space
            if (output_len > 0 && chOutput[output_len - 1] == ' ')
                output_len--;

            return new String(chOutput, 0, output_len);
        }

        public static int IndexOf(string src, string pattern) {
            return IndexOf(src, pattern, 0);
        }

        public static int IndexOf(string src, string pattern, int startIndex) {
            int pattern_len = pattern.Length;
            // Returns the first window at or after startIndex that compares equal under the
            // current culture, or -1. An empty pattern matches at startIndex when that lies within
            // src.
            for (int j = startIndex; j <= src.Length - pattern_len; j++) {
                if (string.Compare(src, j, pattern, 0, pattern_len) == 0)
                    return j;
            }
            return -1;
        }

        public static bool StartsWith(string src, string pattern) {
            // If src is shorter than pattern, the shorter text compares unequal, so the result is
            // false.
            return string.Compare(src, 0, pattern, 0, pattern.Length) == 0;
        }
    }
}
