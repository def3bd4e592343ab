/*
 * Splits the input into sentences with an English sentence separator, tokenizes each non-blank
 * sentence with a treebank-style tokenizer, and maps every token span back to positions in the
 * full input. The collected tokenization is serialized and provided to the analysis bag under the
 * fixed tokens analysis name for English. A nested factory, exported through MEF, creates the
 * analyzer.
 */
namespace Microsoft.Research.Nlp.Analyzers
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;

    class TreebankTokenizeAnalyzer : IAnalyzer
    {
        private static readonly string language = "en";
        private static readonly AnalysisName name = new AnalysisName("Tokens", "PennTreebank3", "regexes");

        private Common.Text.SentSep.SentenceSeparator m_ss;

        public TreebankTokenizeAnalyzer()
        {
            m_ss = new Common.Text.SentSep.SentenceSeparator("english");
        }


        #region IAnalyzer Members

        public IEnumerable<string> Languages
        {
            get { yield return language; }
        }

        public IEnumerable<AnalysisName> Name
        {
            get { yield return name; }
        }

        public void Analyze(IAnalysisBag b)
        {
            var result = new Tokenization();
            int cch;
            string commandUnescaped;
            foreach (var sb in this.m_ss.FindSentencesDetailed(b.Input))
            {
                cch = sb.cchSent;

                commandUnescaped = b.Input.Substring(sb.iStart, cch);
                // Whitespace-only sentences are skipped and add no sentence entry to the result.
                if (commandUnescaped.Trim().Length == 0)
                {
                    continue;
                }
                var tokenInfo = Common.Text.TreebankToker.TokenizeWithBackpointers(commandUnescaped);

                // Length and offset come from the separator's record, so surrounding whitespace
                // inside that span is kept.
                var s = new Tokenization.Sentence()
                {
                    Len = sb.cchSent,
                    Offset = sb.iStart
                };
                // Token spans are relative to the sentence substring, so the sentence start is
                // passed to shift them into the whole input.
                s.Tokens.AddRange(
                    tokenInfo.Select(
                    tok => Maptok(b.Input, tok, sb.iStart)));

                result.Add(s);
            }

            b.Provide(name, StringSerialization.Serialize(result));
        }

        /// <summary>
        /// The span's Max is treated as inclusive: Min 2, Max 4 in a sentence starting at 10 gives
        /// Offset 12, Len 3, and RawToken is the input's characters 12 through 14.
        /// </summary>
        public static Tokenization.TokenInfo Maptok(string input, Common.Text.TreebankToker.TokenInfo tok, int offset)
        {
            return new Tokenization.TokenInfo
            {
                NormalizedToken = tok.LexicalItem,
                Offset = tok.OriginalSpan.Min + offset,
                Len = 1 + tok.OriginalSpan.Max - tok.OriginalSpan.Min,
                RawToken = input.Substring(tok.OriginalSpan.Min + offset, 1 + tok.OriginalSpan.Max - tok.OriginalSpan.Min)
            };
        }
        #endregion


        #region Factory
        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            #region IAnalyzerFactory Members

            public IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get { yield return Tuple.Create(language, name); }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                // Both arguments are ignored, and each call builds a fresh analyzer with its own
                // sentence separator.
                return new TreebankTokenizeAnalyzer();
            }
            #endregion
        }
        #endregion

    }
}
