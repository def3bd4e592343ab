/*
 * Read-only range contracts: one by start index and length, one by start and end word indexes.
 */
namespace LearningTools.Nlp.GrammarService
{
    public interface ITextRange
    {
        int StartIndex { get; }

        int Length { get; }
    }

    public interface IWordRange
    {        
        int StartWordIndex { get; }

        int EndWordIndex { get; }
    }
}
