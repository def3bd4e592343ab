using System;
using System.Collections.Generic;
using Common.Text;

namespace Common.LanguageModeling
{
    /// <summary>
    /// The kind of tokens a language model scores.
    /// </summary>
    public enum LMTokenType
    {
        None,
        TargetWord,
        TargetPos
    }

    /// <summary>
    /// An n-gram language model: the probability of the last token of an n-gram given the tokens before it.
    /// Tokens are strings or ids of the model's Vocab; log probabilities are natural logarithms.
    /// </summary>
    public interface ILanguageModel : IDisposable
    {
        LMTokenType LMTokenType { get; set; }

        /// <summary>Names the caller's context in requests to a model server.</summary>
        string ContextId { get; set; }

        string DebugString { get; set; }

        /// <summary>The longest n-gram the model knows.</summary>
        int NGramOrder { get; }

        IVocab Vocab { get; }

        /// <summary>
        /// The markers that open and close a sentence, each with its id in Vocab.
        /// </summary>
        string BeginBoundaryMarker { get; }
        int BeginBoundaryMarkerID { get; }
        string EndBoundaryMarker { get; }
        int EndBoundaryMarkerID { get; }

        /// <summary>The factor the probability of an unknown token is multiplied by.</summary>
        double OOVPenalty { get; set; }

        bool IsTokenOOV(string s);

        /// <summary>How many of the last tokens of the context the model knows as a context.</summary>
        int LongestKnownContextSuffix(int[] rgi);
        /// <summary>
        /// The same, over the iLength ids starting at iOffset.
        /// </summary>
        int LongestKnownContextSuffix(int[] rgi, int iOffset, int iLength);

        double NGramProbability(ICollection<string> isToks);
        double NGramProbability(int[] iiToks);
        /// <summary>
        /// The probability of the last of the iLength ids from iOffset, given the ids before it.
        /// </summary>
        double NGramProbability(int[] iiToks, int iOffset, int iLength);

        double NGramLogprob(ICollection<string> isToks);
        double NGramLogprob(int[] iiToks);
        /// <summary>
        /// The natural logarithm of the matching NGramProbability.
        /// </summary>
        double NGramLogprob(int[] iiToks, int iOffset, int iLength);

        /// <summary>Whether bulkLoad scores many n-grams in one request.</summary>
        bool canBulk { get; }

        /// <summary>The log probabilities of many n-grams at once.</summary>
        void bulkLoad(ICollection<int[]> ngramList, out double[] probs);
        /// <summary>
        /// The same, for n-grams given as strings.
        /// </summary>
        void bulkLoad(ICollection<string[]> ngramList, out double[] probs);

        /// <summary>Forgets the ids of the caller's vocab mapped so far.</summary>
        void FlushVocabMap();
    }
}
