/*
 * Models a one-state transducer whose only state is both the initial and the final state. That
 * state has a single zero-weight arc labelled Other on both input and output, and the arc loops
 * back to the same state.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// An automaton that copies anything from its input to its output.
    /// </summary>
    public class CopyTransducer : IAutomaton
    {
        private IAlphabet _alphabet;
        private State _state;

        /// <summary>
        /// Creates a new copy transducer.
        /// </summary>
        public CopyTransducer()
        {
            // One alphabet instance is shared by the input side, the output side and the state, so
            // both tapes use the same label ids.
            IAlphabet alphabet = new SimpleAlphabet();
            _alphabet = alphabet;
            _state = new State() { _alphabet = alphabet };
        }

        private class State : IState
        {
            internal IAlphabet _alphabet;
            public StateId Id { get { return new StateId(0); } }
            public IEnumerable<Arc> Arcs
            {
                get
                {
                    // The arc targets state 0, which is the same id that Id and InitialState
                    // report, so it forms a self-loop.
                    yield return new Arc()
                    {
                        Input = LabelId.Other,
                        Output = LabelId.Other,
                        Target = this.Id,
                        Weight = new Weight(0.0F)
                    };
                }
            }
            public bool Final { get { return true; } }
            public Weight FinalWeight { get { return new Weight(0.0F); } }
        }

        #region IAutomaton implementation
        public IAlphabet InputAlphabet { get { return _alphabet; } }
        public IAlphabet OutputAlphabet { get { return _alphabet; } }
        public StateId InitialState { get { return new StateId(0); } }

        /// <summary>
        /// The sid argument is ignored, and every id yields the one shared state object.
        /// </summary>
        public IState GetState(StateId sid)
        {
            return _state;
        }

        #endregion
    }
}
