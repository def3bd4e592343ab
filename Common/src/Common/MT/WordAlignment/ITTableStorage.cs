using System.Collections.Generic;
using Common.Collections;

namespace Common.MT.WordAlignment
{
    /// <summary>
    /// The fractional counts c(source, target), their sums lambda(target) over sources and the probabilities
    /// that an EM step over a translation table gathers and sets.
    /// </summary>
    public interface ITTableStorage
    {
        /// <summary>Sets every count and every lambda to 0.</summary>
        void ClearLambdaC();

        /// <summary>
        /// Counts persist across calls, so ClearLambdaC must run before each EM pass or the
        /// previous pass's counts carry over.
        /// </summary>
        void AddToC(int iSource, int iTarget, float dVal);

        float GetC(int iSource, int iTarget);

        /// <summary>
        /// lambda(target) is kept apart from C as the normaliser: the sum of c(s, target) over all
        /// sources s.
        /// </summary>
        void AddToLambda(int iTarget, float dVal);

        float GetLambda(int iTarget);

        /// <summary>The (source, target) pairs counted.</summary>
        IEnumerable<Pair<int, int>> Keys();

        /// <summary>Sets every probability to 0.</summary>
        void ClearProbs();

        /// <summary>Sets t(p.First | p.Second).</summary>
        void SetProb(Pair<int, int> p, float dVal);
    }

    /// <summary>
    /// A storage that turns its counts into probabilities itself.
    /// </summary>
    public interface ITTableStorage2
    {
        /// <summary>
        /// t(s | t) = (c(s, t) + addLambda) / (sum over s' of c(s', t) + addLambda * outcomes).
        /// </summary>
        void ComputeNormalizedProbsFromCounts(double addLambda, int outcomes);
    }
}
