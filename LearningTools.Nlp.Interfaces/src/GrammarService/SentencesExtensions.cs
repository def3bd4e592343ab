/*
 * Flattens sentences into words and keeps those whose PartOfSpeech matches a given role.
 */
using System.Collections.Generic;
using System.Linq;

namespace LearningTools.Nlp.GrammarService
{
    static public class SentencesExtensions
    {
        /// <summary>
        /// Private helper; the query is deferred, so sentences are read only when the result is
        /// enumerated.
        /// </summary>
        static IEnumerable<WordInText> GetAllWords(this IEnumerable<SentenceInText> sentences)
        {
            return sentences.SelectMany(s => s.Words);
        }

        /// <summary>
        /// Yields matching words from all sentences in sentence order.
        /// </summary>
        static public IEnumerable<WordInText> FilterWordsByRole(this IEnumerable<SentenceInText> sentences, PartOfSpeech role)
        {
            return sentences.GetAllWords().Where(w => w.PartOfSpeech == role);
        }
    }
}
