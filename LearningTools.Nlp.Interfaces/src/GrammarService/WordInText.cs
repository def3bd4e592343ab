/*
 * A text range for one word: its raw token, a normalized form and a PartOfSpeech.
 */
namespace LearningTools.Nlp.GrammarService
{
    public class WordInText : TextRange
    {
        public string Normalized { get; set; }

        public string RawToken { get; set; }

        public PartOfSpeech PartOfSpeech { get; set; }
    }
}
