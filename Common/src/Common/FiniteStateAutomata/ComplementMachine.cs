/*
 * Wraps another automaton and flips which of its states count as final, passing alphabets, the
 * initial state, arcs and final weights through unchanged. Each GetState call builds a fresh
 * wrapper around the wrapped machine's state, so nothing is cached or copied.
 */
using System.Collections.Generic;

namespace Common.FiniteStateAutomata
{
    public class ComplementMachine : IAutomaton
    {

        private IAutomaton m_orig;

        public ComplementMachine(IAutomaton orig)
        {
            m_orig = orig;
        }

        #region IAutomaton Members

        public IAlphabet InputAlphabet
        {
            get { return m_orig.InputAlphabet; }
        }

        public IAlphabet OutputAlphabet
        {
            get { return m_orig.OutputAlphabet; }
        }

        public StateId InitialState
        {
            get { return m_orig.InitialState; }
        }

        /// <summary>
        /// A new wrapper is made on each call, so two lookups of the same id return different
        /// objects.
        /// </summary>
        public IState GetState(StateId sid)
        {
            return new StateWrapper(m_orig.GetState(sid));
        }

        #endregion

        private class StateWrapper : IState
        {
            IState _origState;

            internal StateWrapper(IState origStat)
            {
                _origState = origStat;
            }

            #region IState Members

            public StateId Id
            {
                get { return _origState.Id; }
            }

            public IEnumerable<Arc> Arcs
            {
                get { return _origState.Arcs; }
            }

            /// <summary>
            /// Only finality is inverted; FinalWeight still reports the wrapped state's weight,
            /// even for states that become final here.
            /// </summary>
            public bool Final
            {
                get { return !_origState.Final; }
            }

            public Weight FinalWeight
            {
                get { return _origState.FinalWeight; }
            }

            #endregion
        }
    }
}
