using System.Collections.Generic;

namespace Common.Morph
{
    /// <summary>
    /// The target phrases a decoder may put out for a source phrase.
    /// </summary>
    public interface ITranslationTable
    {
        /// <summary>
        /// The candidate target phrases for pSrc; it may yield none.
        /// </summary>
        IEnumerable<Phrase> GetTranslations(Phrase pSrc);
    }
}
