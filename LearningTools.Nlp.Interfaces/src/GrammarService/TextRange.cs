/*
 * Mutable ITextRange with settable start index and length.
 */
namespace LearningTools.Nlp.GrammarService
{
    public class TextRange : ITextRange
    {
        public int StartIndex { get; set; }

        public int Length { get; set; }
    }
}
