/*
 * Decides whether a source/target phrase pair is kept by running number-consistency checks on it.
 * The constructor rewrites every Unicode decimal digit in both phrases to its ASCII value. The
 * static constructor uses reflection to collect each public method of PhrasePruningRules tagged
 * with PhrasePruningRuleAttribute whose status is On. AllRulesPass then invokes those methods on
 * the instance and rejects the pair as soon as one returns false. Most rules compare compact
 * forms, which drop punctuation and whitespace and are computed lazily and cached per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Common.MT.PhrasalDecoder
{
    public class PhrasePruningRules
    {
        /// <summary>
        /// Filled once by the static constructor and shared by all instances. It holds only the
        /// rules whose attribute status was On when the type loaded, so a rule's status cannot be
        /// switched on or off at run time.
        /// </summary>
        static private List<MethodInfo> OnRules = new List<MethodInfo>();
        /// <summary>
        /// Matches maximal runs of digits, so "12 34" yields two numbers, "12" and "34".
        /// </summary>
        protected static readonly Regex NumberRegex = new Regex(@"\d+", RegexOptions.Compiled);

        /// <summary>
        /// Caches for the compact forms, where null means not yet computed. They are never cleared,
        /// so SrcPhrase and TgtPhrase must hold their final values before any rule first reads a
        /// compact form.
        /// </summary>
        protected string m_SrcPhraseCompactForm = null;
        protected string m_TgtPhraseCompactForm = null;

        protected string SrcPhrase, TgtPhrase;

        #region PhrasePruningRules that are true if we accept the phrase-pair, and false otherwise. Add a 'public' rule here and specify PhrasePruningRuleAttribute.
        /// <summary>
        /// NumberMapping #1
        /// <para>If src is pure digit, and tgt has the digits then src must have tgt digit as well.</para>
        /// </summary>
        [PhrasePruningRule(RuleType.NumberMapping, RuleStatus.On)]
        public bool Rule1()
        {
            // The test runs on the normalized phrase with its spaces and punctuation still in
            // place, so "2,000" counts as pure digits, and an empty phrase passes too.
            if (IsOnlyDigitSpaceOrPunc(SrcPhrase))// if src is pure digit.
            {
                // Example: src "2,000" gives compact "2000". A tgt of "2000 yen" yields the number
                // "2000", which is a substring, so the pair passes. A tgt of "300" is not in
                // "2000", so the pair is rejected. Containment is a substring test, so a tgt of
                // "20" would also pass.
                foreach (string tgt_digit in Digits(TgtPhraseCompactForm))
                {
                    if (!SrcPhraseCompactForm.Contains(tgt_digit))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// NumberMapping #2
        /// <para>If tgt is pure digit, and src has the digits then tgt must have src digit as well.</para>
        /// </summary>
        [PhrasePruningRule(RuleType.NumberMapping, RuleStatus.On)]
        public bool Rule2()
        {
            // Mirror of Rule1 with the sides swapped. When the target holds only digits, spaces
            // and punctuation, every digit run in the source must appear as a substring of the
            // compact target.
            if (IsOnlyDigitSpaceOrPunc(TgtPhrase))// if tgt is pure digit.
            {
                foreach (string src_digit in Digits(SrcPhraseCompactForm))
                {
                    if (!TgtPhraseCompactForm.Contains(src_digit))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// NumberMapping #3
        /// <para>If tgt is src + digits, remove.</para>
        /// </summary>
        [PhrasePruningRule(RuleType.NumberMapping, RuleStatus.On)]
        public bool Rule3()
        {
            // Example: compact src "page" and tgt "page12". The target contains a digit, the
            // source has none, and "page12" contains "page", so the result is false.
            if (ContainsDigit(TgtPhraseCompactForm) && ! ContainsDigit(SrcPhraseCompactForm)
                && TgtPhraseCompactForm.Contains(SrcPhraseCompactForm))
                return false;
            else
                return true;
        }

        /// <summary>
        /// NumberMapping #4
        /// <para>If ascii(src's digits) != ascii(tgt's digits) and ascii(src's non-digits) == ascii(tgt's non-digits), then remove.</para>
        /// </summary>
        [PhrasePruningRule(RuleType.NumberMapping, RuleStatus.On)]
        public bool Rule4()
        {
            // Splits each compact form into its non-digit characters and its digit characters,
            // keeping their order. "page 3" vs "page 4" gives "page" for both non-digit strings
            // but "3" vs "4" for the digits, so the pair is rejected. When neither side has
            // digits, both digit strings are empty and equal, and the rule passes.
            if (NonDigitString(SrcPhraseCompactForm) == NonDigitString(TgtPhraseCompactForm)
                && DigitString(SrcPhraseCompactForm) != DigitString(TgtPhraseCompactForm))
                return false;

            return true;
        }

        #endregion

        /// <summary>
        /// Returns true only when every collected On rule returns true. Evaluation stops at the
        /// first false, and with no On rules the pair is accepted.
        /// </summary>
        public bool AllRulesPass()
        {
            foreach (MethodInfo method in OnRules)
            {
                bool accepted = (bool)method.Invoke(this, null);
                if (!accepted)// fail one rule returns false. 
                    return false;
            }

            return true;
        }

        /// <summary>
        /// GetMethods without binding flags returns only public methods, so a tagged rule must be
        /// public to be collected. Each collected rule must take no parameters and return bool,
        /// because AllRulesPass invokes it with no arguments and casts the result.
        /// </summary>
        static PhrasePruningRules()
        {
            MethodInfo[] methods =
                Assembly.GetExecutingAssembly().GetType("Common.MT.PhrasalDecoder.PhrasePruningRules").GetMethods();

            foreach (MethodInfo method in methods)
            {
                object[] attributes = method.GetCustomAttributes(true);

                foreach (object attr in attributes)
                {
                    if (attr is PhrasePruningRuleAttribute)
                    {
                        PhrasePruningRuleAttribute promotion_rule_attr = (PhrasePruningRuleAttribute)attr;
                        if (promotion_rule_attr.Status == RuleStatus.On)
                        {
                            OnRules.Add(method);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both phrases are digit-normalized before any rule runs, so NumberRegex and the digit
        /// helpers only ever see ASCII digits.
        /// </summary>
        public PhrasePruningRules(string srcPhrase, string tgtPhrase)
        {
            SrcPhrase = NormalizeNumbers(srcPhrase);
            TgtPhrase = NormalizeNumbers(tgtPhrase);
        }

        /// <summary>
        /// Used for unit test to get internal Rules.
        /// </summary>
        protected PhrasePruningRules() { }

        // return false if phrase doesn't contain digit
        protected bool ContainsDigit(string phrase)
        {
            return NumberRegex.IsMatch(phrase);
        }

        protected IEnumerable<string> Digits(string phrase)
        {
            foreach (Match m in NumberRegex.Matches(phrase))
                yield return m.Value;
        }

        /// <summary>
        /// Normalize digit characters in src or tgt to their numeric values; other characters are kept.
        /// </summary>
        /// <param name="number">one of phrase side of a pair</param>
        /// <returns>normalized string</returns>
        protected string NormalizeNumbers(string number)
        {
            // Each character for which char.IsDigit is true, including non-ASCII decimal digits
            // such as full-width '３', is replaced by its numeric value written as an integer, here
            // "3". All other characters are copied unchanged.
            StringBuilder normalizednumber = new StringBuilder(number.Length);
            char c;
            foreach (char ch in number)
            {
                c = ch;
                if (char.IsDigit(ch))
                    normalizednumber.Append((int)char.GetNumericValue(c));
                else
                    normalizednumber.Append(c);
            }
            return normalizednumber.ToString();
        }

        // return true if phrase only has digit and punc and space.
        protected bool IsOnlyDigitSpaceOrPunc(string phrase)
        {
            // Returns true for an empty phrase, since no character fails the test.
            foreach (char ch in phrase)
            {
                if (!(char.IsPunctuation(ch) || char.IsDigit(ch) || char.IsWhiteSpace(ch)))// chinese comma a Unicode 'PunctuationOther'
                    return false;
            }
            return true;
        }

        protected string NonDigitString(string phrase)
        {
            StringBuilder thenonDigit = new StringBuilder(phrase.Length);
            char c;
            foreach (char ch in phrase)
            {
                c = ch;
                if (!char.IsDigit(c))
                    thenonDigit.Append(c);
            }
            return thenonDigit.ToString();
        }

        protected string DigitString(string phrase)
        {
            StringBuilder theDigit = new StringBuilder(phrase.Length);
            char c;
            foreach (char ch in phrase)
            {
                c = ch;
                if (char.IsDigit(c))
                    theDigit.Append(c);
            }
            return theDigit.ToString();
        }

        /// <summary>
        /// Keeps letters, digits and symbols but drops every punctuation and whitespace character,
        /// so "2,000 yen." becomes "2000yen".
        /// </summary>
        protected string CompactForm(string phrase)
        {
            StringBuilder thetgtCompactForm = new StringBuilder(phrase.Length);
            char currentChar;
            foreach (char ch in phrase)
            {
                currentChar = ch;
                if (!(char.IsPunctuation(currentChar) || char.IsWhiteSpace(currentChar)))
                {
                    thetgtCompactForm.Append(currentChar);
                }
            }
            return thetgtCompactForm.ToString();
        }

        /// <summary>
        /// Computed on first access from SrcPhrase and reused for every later rule call on the same
        /// instance.
        /// </summary>
        protected string SrcPhraseCompactForm
        {
            get
            {
                if (m_SrcPhraseCompactForm == null)
                {
                    m_SrcPhraseCompactForm = CompactForm(SrcPhrase);
                }
                return m_SrcPhraseCompactForm;
            }
        }

        protected string TgtPhraseCompactForm
        {
            get
            {
                if (m_TgtPhraseCompactForm == null)
                {
                    m_TgtPhraseCompactForm = CompactForm(TgtPhrase);
                }
                return m_TgtPhraseCompactForm;
            }
        }
    }// end class

    public class PhrasePruningRuleAttribute : Attribute
    {
        /// <summary>
        /// A rule whose status is omitted defaults to On, so it is collected at type load.
        /// </summary>
        public PhrasePruningRuleAttribute(RuleType ruleType, RuleStatus ruleStatus = RuleStatus.On)
        {
            Status = ruleStatus;
            Type = ruleType;
        }

        public RuleStatus Status { get; protected set; }

        public RuleType Type { get; protected set; }
    }
}// end NameSpace
