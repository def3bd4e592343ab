using System;

namespace Common.Text
{
    public static class WhitespaceTokenize
    {
        /// <summary>
        /// Unlike VocabUtils, CR and LF also split, so the tokens of a multi-line string never hold
        /// line breaks.
        /// </summary>
        private static readonly char[] s_rgchWhitespace = new char[] { ' ', '\t', '\r', '\n' };

        /// <summary>
        /// Splits the string into its tokens at runs of white space.
        /// </summary>
        public static string[] TokenizeToArray(this string s)
        {
            // Empty or all-white-space input gives an empty array, never an empty token.
            return s.Split(s_rgchWhitespace, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>The number of tokens of s.</summary>
        public static int TokenCount(string s)
        {
            // Builds the whole token array just to count it.
            return TokenizeToArray(s).Length;
        }

        /// <summary>The tokens of s, split at runs of white space.</summary>
        public static System.Collections.Generic.IEnumerable<string> Tokens(this string s)
        {
            return TokenizeToArray(s);
        }

        /// <summary>Joins the tokens with the separator.</summary>
        public static string Join(System.Collections.Generic.IEnumerable<string> e, string sSeparator)
        {
            return String.Join(sSeparator, e);
        }

        /// <summary>Refills xls with the tokens of s.</summary>
        public static void Tokenize(string s, Common.Collections.XList<string> xls)
        {
            xls.Set(TokenizeToArray(s));
        }
    }
}
