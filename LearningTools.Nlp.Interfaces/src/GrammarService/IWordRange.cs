/*
 * Mutable class implementing IWordRange with settable start and end word indexes.
 */
namespace LearningTools.Nlp.GrammarService
{
    public class WordRange : IWordRange
    {
        public int StartWordIndex { get; set; }

        public int EndWordIndex { get; set; }
    }
}
