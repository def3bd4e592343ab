/*
 * Tokenizes a string through a fixed chain of regex replacements that splits symbols, periods,
 * commas and digit-dash pairs into separate tokens, then collapses whitespace; for example "3.5,
 * ok" becomes "3.5 , ok".
 */
using System;

namespace Common.Text
{
    public class BleuToker
    {
        public static String Tokenize(String s)
        {
            // The padding gives the period and comma rules a neighbor to match at both ends of the
            // string.
            s = " " + s + " ";
            s = s_rrPunc.Replace(s);
            s = s_rrPeriodComma1.Replace(s);
            s = s_rrPeriodComma2.Replace(s);
            s = s_rrDash.Replace(s);
            s = s_rrOneSpace.Replace(s);
            return s.Trim();
        }

        #region tokenizer regex definitions

        static RegexReplace s_rrPunc = new RegexReplace(@"([\{-\~\[-\` -\&\(-\+\:-\@\/])", @" $1 ");
        static RegexReplace s_rrPeriodComma1 =
      new RegexReplace(@"([^0-9])([\.,])", "$1 $2 ");
        static RegexReplace s_rrPeriodComma2 =
      new RegexReplace(@"([\.,])([^0-9])", " $1 $2");
        static RegexReplace s_rrDash =
      new RegexReplace(@"([0-9])(-)", "$1 $2 ");
        static RegexReplace s_rrOneSpace =
      new RegexReplace(@"\s+", " ");
        #endregion
    }
}
