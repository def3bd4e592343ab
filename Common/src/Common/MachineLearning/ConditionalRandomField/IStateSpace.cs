using System.Collections.Generic;

namespace Common.MachineLearning.ConditionalRandomField
{
    /// <summary>
    /// Names the predicates (features) of a sequence of observations: those of each position (node) and
    /// those of each step from the position before (edge).
    /// </summary>
    public interface IPredicateExtractor<O>
    {
        /// <summary>
        /// Each array holds one list per position of seq. The edge list at position i is for the
        /// step from i-1 to i.
        /// </summary>
        void ExtractPredicates(List<O> seq, out List<string>[] nodePredicates, out List<string>[] edgePredicates);
    }

    /// <summary>
    /// The states of a CRF and the transitions between them, from a start state to a stop state.
    /// </summary>
    public interface IStateSpace
    {
        int NumStates { get; }
        int StartState { get; }
        int StopState { get; }
        Transition[] AllTransitions { get; }
        Transition[] GetOutboundTransitions(int state);
        Transition[] GetInboundTransitions(int state);
    }

    public partial class NgramStateSpace<T>
    {
        private partial class ArrayComparer<P>
        {
            /// <summary>Arrays are equal when their items are, one by one.</summary>
            public bool Equals(P[] x, P[] y)
            {
                // Arrays of different lengths are unequal without comparing any items.
                if (x.Length != y.Length)
                    return false;
                for (int i = 0; i < x.Length; ++i)
                {
                    // This resolves to the static object.Equals, so two nulls count as equal and a
                    // null never equals a non-null.
                    if (!Equals(x[i], y[i]))
                        return false;
                }
                return true;
            }
        }
    }
}
