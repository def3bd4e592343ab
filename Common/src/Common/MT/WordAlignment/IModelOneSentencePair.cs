using System.Collections.Generic;
using Common.Collections;

namespace Common.MT.WordAlignment
{
    /// <summary>
    /// A sentence pair as Model 1 sees it: each side a bag of (word id, count) pairs.
    /// </summary>
    public interface IModelOneSentencePair
    {
        /// <summary>
        /// First is the word id, Second how often it occurs.
        /// </summary>
        IEnumerable<Pair<int, int>> Source();

        IEnumerable<Pair<int, int>> Target();
    }
}
