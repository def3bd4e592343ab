namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// Word translation probabilities by relative frequency of the aligned word pairs of a corpus.
    /// </summary>
    public interface IWordTranslationLexicon
    {
        /// <summary>The id of the null word, with which unaligned words are counted.</summary>
        int NULL { get; }

        /// <summary>p(sTgt | sSrc).</summary>
        double ProbTargetGivenSource(string sSrc, string sTgt);

        /// <summary>p(sSrc | sTgt).</summary>
        double ProbSourceGivenTarget(string sSrc, string sTgt);
    }
}
