using System.Collections.Generic;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// A state of an automaton with its outgoing transitions.
    /// </summary>
    public interface IState
    {
        /// <summary>
        /// Identification of this state within its automaton.
        /// </summary>
        StateId Id { get; }

        /// <summary>
        /// Transitions leaving this state.
        /// </summary>
        IEnumerable<Arc> Arcs { get; }

        /// <summary>
        /// True if a path may end in this state.
        /// </summary>
        bool Final { get; }

        /// <summary>
        /// Weight of ending a path in this state (meaningful only when Final).
        /// </summary>
        Weight FinalWeight { get; }
    }
}
