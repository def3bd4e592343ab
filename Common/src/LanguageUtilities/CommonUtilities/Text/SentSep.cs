using System.Collections.Generic;

namespace Common.Text.SentSep
{
    public class SentenceInputBuffer
    {
        public int cchBuff = 0;	        // number of Unicode chars in the buffer
        public int cchStart = 0;	    // cch where the current scan starts
        public string rgchBuff = null;	// the character buffer
    }

    public class SentenceReturnBuffer
    {
        public int iStart = 0;                    // Start Position of the Sentence
        public int cchSent = 0;                   // cch of the sentence that was found
        public int cchProc = 0;                   // cch processed to find the sentence
        public int cNonSpaceChars = 0;            // cch of the non space chars in the Sentence
        public int cWords = 0;                    // words found in the sentence
        public int cWordChars = 0;                // word chars found in the sentence
        public int cSemicolonFlesch = 0;          // number of in-sentence semicolons
        public bool fIsSentence = false;          // TRUE if this is a sentence, FALSE if it is fragment
        public int ctcActualLengthSpacesBetweenSentences = 0; // Need this instead of a boolean so could filter out overly long whitespace runs
    }

    // This class simply splits sentences that have already been identified as needing sentence breaking
    public class SentenceSeparator
    {
        public SentenceSeparator(string language)
        {
            _language = language;
        }

        /// <summary>
        /// Lazily yields one result per sentence. Because this is an iterator, a null string throws
        /// only once enumeration starts, and each new enumeration starts again at offset zero with
        /// a fresh finder.
        /// </summary>
        public IEnumerable<SentenceReturnBuffer> FindSentencesDetailed(string s)
        {
            var input = new SentenceInputBuffer()
            {
                cchBuff = s.Length,
                cchStart = 0,
                rgchBuff = s
            };

            var finder = new SentenceFinder(_language);

            while (true)
            {
                var output = new SentenceReturnBuffer();
                finder.FindEndOfSentence(input, output);
                // A zero cchProc means nothing was consumed. This is the loop's only exit, so the
                // finder must eventually report zero or enumeration never ends.
                if (output.cchProc == 0)
                {
                    break;
                }
                yield return output;
                // Resume past everything processed (cchProc), which need not equal the sentence
                // length cchSent.
                input.cchStart = output.iStart + output.cchProc;
            }
        }

        public IEnumerable<string> FindSentences(string s)
        {
            foreach (var output in FindSentencesDetailed(s))
            {
                // Only the cchSent span is returned. Characters that cchProc covers beyond it are
                // left out.
                yield return s.Substring(output.iStart, output.cchSent);
            }
        }

        private string _language;
    };
}
