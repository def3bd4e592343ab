/*
 * Rebuilds a page's text for reading. Words come from the sentence service and, when the text is
 * short enough, clause ranges come from the constituency tree service. Text between words is
 * copied unchanged. Each word is replaced by its syllabified form, optionally followed by its part
 * of speech and wrapped in one bracket per clause that starts or ends on it. Any text after the
 * last word is appended unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LearningTools.Nlp;
using LearningTools.Nlp.GrammarService;
using Syllabify;

namespace LearningTools.Reader
{
    /// <summary>
    /// Prepares a page's text for reading: each word split into syllables and followed by its part of speech,
    /// and subordinate clauses between the comprehension brackets
    /// </summary>
    internal class PageReader
    {
        private readonly Language _language;
        private readonly ISentenceService _sentenceService;
        private readonly IConstituencyTreeService _constituencyTreeService;
        private readonly Syllabifier _syllabifier;

        public PageReader(Language language, ISentenceService sentenceService, IConstituencyTreeService constituencyTreeService, Syllabifier syllabifier)
        {
            _language = language;
            _sentenceService = sentenceService;
            _constituencyTreeService = constituencyTreeService;
            _syllabifier = syllabifier;
        }

        public async Task<string> PrepareAsync(string text)
        {
            // Words from all sentences are flattened in order. The loop assumes they appear in
            // text order and do not overlap, because the Append call below fails on a negative gap
            // length.
            var words = (await _sentenceService.ExtractSentencesAsync(_language, text).ConfigureAwait(false)).SelectMany(s => s.Words).ToList();
            // When the text has more words than the limit, the clause list is empty and no
            // brackets are added.
            var clauses = words.Count <= Constants.MaxReadingComprehensionTokens
                ? await _constituencyTreeService.ExtractSubordinateClausesAsync(_language, text).ConfigureAwait(false)
                : new List<TextRange>();

            var result = new StringBuilder();
            var position = 0;
            for (var i = 0; i < words.Count; i++)
            {
                var word = words[i];
                result.Append(text, position, word.StartIndex - position);
                // A clause gets a start bracket only if it begins exactly at a word's start. Two
                // clauses that start at the same word each add one bracket.
                foreach (var clause in clauses.Where(c => c.StartIndex == word.StartIndex))
                {
                    result.Append(Constants.ComprehensionStartBracket);
                }
                // Any '·' in the syllabified word becomes Constants.SyllableSeparator.
                result.Append(_syllabifier.Syllabify(text.Substring(word.StartIndex, word.Length)).Replace('·', Constants.SyllableSeparator));
                // Only the first MaxPOSTokens words are tagged, for example none past index 9 if
                // the limit is 10. The tag is written as "/" followed by the enum name.
                if (i < Constants.MaxPOSTokens && word.PartOfSpeech != PartOfSpeech.Unknown)
                {
                    result.Append("/" + word.PartOfSpeech);
                }
                position = word.StartIndex + word.Length;
                // A clause gets an end bracket only if it ends exactly at this word's end.
                foreach (var clause in clauses.Where(c => c.StartIndex + c.Length == position))
                {
                    result.Append(Constants.ComprehensionEndBracket);
                }
            }
            // If there are no words, position is still 0 and the whole text is returned unchanged.
            return result.Append(text.Substring(position)).ToString();
        }
    }
}
