using System.Collections.Generic;
using Common.Collections;

namespace Common.MT.WordAlignment
{
    /// <summary>
    /// A word translation table: the probability of a source word given a target word (or the null word).
    /// </summary>
    public interface IWordTranslationModel
    {
        /// <summary>t(source | target).</summary>
        float Prob(int iSource, int iTarget);

        /// <summary>The (source, target) pairs the table holds.</summary>
        IEnumerable<Pair<int, int>> Keys();
    }
}
