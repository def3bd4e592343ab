namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// A feature of a phrase pair in a phrase table, such as its lexical weight.
    /// </summary>
    public interface IPhraseScorer
    {
        /// <summary>
        /// One feature value of the phrase pair described by ppi.
        /// </summary>
        double ScorePhrase(PhrasePairInfo ppi);
    }
}
