namespace Common.Text.SentSep
{
    public class StringUtils
    {
        // Unicode special characters
        public const char chTab = '\u0009';
        public const char chLinefeed = '\u000a';
        public const char chVTab = '\u000b';
        public const char chReturn = '\u000d';
        public const char chSpace = '\u0020';
        public const char chDQuote = '"';
        public const char chSQuote = '\'';
        public const char chHyphen = '-';
        public const char chPeriod = '.';
        public const char chExclamationPt = '!';
        public const char chQuestionMark = '?';
        public const char chColon = ':';
        public const char chUnderbar = '_';
        public const char chBackslash = '\\';
        public const char chSlash = '/';

        public const char chNonBreakSpace = '\u00a0';      // <nbsp>
        public const char chHyphenSoft = '\u00ad';         // <shy>
        public const char chChevronOpen = '\u00ab';        // <laquo> character
        public const char chChevronClose = '\u00bb';       // <raquo> character
        public const char chCopyright = '\u00a9';          // <copy>
        public const char chRegistered = '\u00ae';         // <reg>
        public const char chDegree = '\u00b0';             // <deg>
        public const char chNonBreakHyphen = '\u2011';
        public const char chEnDash = '\u2013';             // <ndash>
        public const char chEmDash = '\u2014';             // <mdash>
        public const char chSQuoteOpen = '\u2018';         // <lsquo>
        public const char chSQuoteClose = '\u2019';        // <rsquo>
        public const char chDQuoteOpen = '\u201c';         // <ldquo>
        public const char chDQuoteClose = '\u201d';        // <rdquo>
        public const char chDQuoteOpenLow = '\u201e';      // <bdquo>
        public const char chEllipsis = '\u2026';           // <hellip>
        public const char chParaSep = '\u2029';            // Unicode paragraph separator
        public const char chEuro = '\u20ac';               // <euro>
        public const char chTradeMark = '\u2122';          // <trade>

        /// <summary>
        /// Code points 0x91-0x94 are C1 controls. They carry curly quotes only when Windows-1252
        /// bytes were widened to chars without conversion, so matching them catches such text.
        /// </summary>
        public const char chSQuoteOpenAnsi = '\u0091';     // <lsquo> in the MS code page stuff - BOGUS!!
        public const char chSQuoteCloseAnsi = '\u0092';    // <rsquo> in the MS code page stuff - BOGUS!!
        public const char chDQuoteOpenAnsi = '\u0093';     // <ldquo> in the MS code page stuff - BOGUS!!
        public const char chDQuoteCloseAnsi = '\u0094';    // <rdquo> in the MS code page stuff - BOGUS!!
  
        public const char chDBIdeographicSpace = '\u3000';  // ideographic (full and half) space
        public const char chDBIdeographicFullStop = '\u3002';  // ideographic (full and half) period
        public const char chLeftCornerBracket = '\u300c';      // ideographic double width '[' start tag
        public const char chRightCornerBracket = '\u300d';     // ideographic double width ']' end tag
        public const char chLeftWhiteCornerBracket = '\u300e';     // ideographic double width '(' start tag
        public const char chRightWhiteCornerBracket = '\u300f';     // ideographic double width ')' end tag
        public const char chFullWidthExclamationMark = '\uff01';   // ideographic (full and half) exclamation point
        public const char chFullWidthLeftParens = '\uff08';   // ideographic double width '(' start tag
        public const char chFullWidthRightParens = '\uff09';   // ideographic double width ')' end tag
        public const char chFullWidthHyphenMinus = '\uff0d';   // ideographic hyphen-minus
        public const char chFullWidthFullStop = '\uff0e';      // 	ideographic (full and half) full stop or period
        public const char chFullWidthColon = '\uff1a';         // 	ideographic (full and half) colon
        public const char chFullWidthQuestionMark = '\uff1f';      // ideographic (full and half) question mark

        /// <summary>
        /// Both lie in the Unicode Private Use Area, which has no standard character assignments.
        /// </summary>
        public const char chIgnoreBreak = '\ue800';     // could be a regular ignore or an ignore that's also sentence breaking
        public const char chIgnoreNonBreak = '\ue801';  // non-sentence breaking ignore character

        public static bool IsIgnoreOrIgnoreNonBreaking(char ch)
        {
            return (ch == chIgnoreBreak || ch == chIgnoreNonBreak);
        }

        public static bool IsLeftDoubleQuote(char wc)
        {
            return wc == chDQuote || wc == chDQuoteOpenAnsi || wc == chDQuoteOpenLow || wc == chDQuoteOpen || wc == '\u300E';
        }

        public static bool IsRightDoubleQuote(char wc)
        {
            return wc == chDQuote || wc == chDQuoteCloseAnsi || wc == chDQuoteClose || wc == '\u300F';
        }

        public static bool IsDoubleQuote(char wc)
        {
            // This must stay the union of IsLeftDoubleQuote and IsRightDoubleQuote, so a character
            // added to either needs adding here too.
            return wc == chDQuote || wc == chDQuoteCloseAnsi || wc == chDQuoteOpenAnsi ||
                wc == chDQuoteOpenLow || wc == chDQuoteClose || wc == chDQuoteOpen || wc == '\u300E' || wc == '\u300F';
        }

        public static bool IsLeftSingleQuote(char wc)
        {
            return wc == chSQuote || wc == chSQuoteOpenAnsi || wc == chSQuoteOpen || wc == '\u300C';
        }

        public static bool IsRightSingleQuote(char wc)
        {
            return wc == chSQuote || wc == chSQuoteCloseAnsi || wc == chSQuoteClose || wc == '\u300D';
        }

        public static bool IsSingleQuote(char wc)
        {
            // This is built from the left and right checks, so it follows any change to them.
            return IsLeftSingleQuote(wc) || IsRightSingleQuote(wc);
        }

        public static bool IsQuote(char wc)
        {
            return (IsSingleQuote(wc) || IsDoubleQuote(wc));
        }

        public static bool IsEop(char wc)
        {
            // Only carriage return ends a paragraph. A lone linefeed or chParaSep is not
            // recognized here.
            return wc == chReturn;
        }

        public static bool IsSoftHyphen(char wc)
        {
            return wc == chHyphenSoft;
        }

        public static bool IsHyphenButNotSoft(char wc)
        {
            // Soft hyphen, en dash and em dash are excluded. Soft hyphen has its own test,
            // IsSoftHyphen.
            return wc == chHyphen || wc == chNonBreakHyphen || wc == chFullWidthHyphenMinus;
        }

        public static bool IsChevronClose(char wc)
        {
            return wc == chChevronClose;
        }

        public static bool IsChevronOpen(char wc)
        {
            return wc == chChevronOpen;
        }

        public static bool IsChevron(char wc)
        {
            return wc == chChevronOpen || wc == chChevronClose;
        }
    }
}
