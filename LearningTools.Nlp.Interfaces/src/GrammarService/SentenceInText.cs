/*
 * A text range that also carries the list of words it contains.
 */
using System.Collections.Generic;

namespace LearningTools.Nlp.GrammarService
{
    public class SentenceInText : TextRange
    {
        public List<WordInText> Words { get; set; }
    }
}
