/*
 * Wraps an automaton so that each arc writes its own input label as its output, and the original
 * outputs are discarded. States, targets, weights and finality pass through unchanged.
 * OutputAlphabet therefore reports the original input alphabet, so the copied output label ids
 * keep their meaning. GetState builds a fresh wrapper on each call, and Arcs is a lazy projection
 * that is evaluated again on each enumeration.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// An automaton that follows the original one's transitions and
    /// writes each transition's input label to its output.
    /// </summary>
    public class DomainFoldingAutomaton : IAutomaton
    {
        private IAutomaton m_orig;

        /// <summary>
        /// Creates a new domain folding wrapper.
        /// </summary>
        /// <param name="orig">Original automaton.</param>
        public DomainFoldingAutomaton(IAutomaton orig)
        {
            m_orig = orig;
        }

        #region IAutomaton implementation
        public IAlphabet InputAlphabet
        {
            get { return m_orig.InputAlphabet; }
        }

        public IAlphabet OutputAlphabet
        {
            // Returns the input alphabet because the arcs copy input label ids into the output
            // field.
            get { return m_orig.InputAlphabet; }
        }

        public StateId InitialState
        {
            get { return m_orig.InitialState; }
        }

        public IState GetState(StateId sid)
        {
            // A new wrapper is created per call. State ids are not renumbered, so ids from the
            // original automaton are valid here too.
            return new StateWrapper(m_orig.GetState(sid));
        }
        #endregion
        private class StateWrapper : IState
        {
            private IState _origState;

            internal StateWrapper(IState origStat)
            {
                _origState = origStat;
            }
            #region IState implementation

            public StateId Id
            {
                get { return _origState.Id; }
            }

            public IEnumerable<Arc> Arcs
            {
                get
                {
                    return _origState
                        .Arcs.Select(delegate (Arc a)
                        {
                            // The original output label is dropped. For example, an arc a/b
                            // becomes a/a with the same weight and target.
                            return new Arc
                            {
                                Input = a.Input,
                                Output = a.Input,
                                Weight = a.Weight,
                                Target = a.Target
                            };
                        });
                }
            }

            public bool Final
            {
                get { return _origState.Final; }
            }

            public Weight FinalWeight
            {
                get { return _origState.FinalWeight; }
            }
            #endregion
        }
    }
}
