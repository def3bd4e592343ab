using System.Collections.Generic;
using Common.MT.WordAlignment;

namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// Finds the phrase pairs of a word-aligned sentence pair that agree with its alignment.
    /// </summary>
    public interface IPhraseExtractor
    {
        /// <summary>
        /// The bounds of the phrase pairs within the size checker's limits; with fIncludeBoundaryUnaligned,
        /// also those grown over unaligned words at their edges.
        /// </summary>
        IEnumerable<PhraseBound> Phrases(WordAlignedPair a, ISizeChecker isc, bool fIncludeBoundaryUnaligned);
    }
}
