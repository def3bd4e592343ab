/*
 * Wraps an automaton so each state's arcs come out sorted by input label. A state is built on its
 * first request and cached in a dictionary keyed by state id. Later requests for the same id
 * return the cached copy, so changes made afterwards in the wrapped automaton are not seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.FiniteStateAutomata
{
    public class SortInputAutomaton : IAutomaton
    {
        private IAutomaton m_orig;
        private Dictionary<int, ArrayState> m_states;

        public SortInputAutomaton(IAutomaton orig)
        {
            m_orig = orig;
            m_states = new Dictionary<int, ArrayState>();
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

        public IState GetState(StateId sid)
        {
            // Negative ids are rejected before any cache lookup.
            if (sid.ID < 0) 
                throw new ArgumentException();

            ArrayState s;
            if (!m_states.TryGetValue(sid.ID, out s))
            {
                s = new ArrayState(sid);
                m_states[sid.ID] = s;

                IState orig = m_orig.GetState(sid);

                s._id = orig.Id;
                s._final = orig.Final;
                s._weight = orig.FinalWeight;
                // LINQ orderby is a stable sort, so arcs with the same input label keep their
                // original relative order.
                s._arcs.AddRange(
                    from a in orig.Arcs
                    orderby a.Input
                    select a
                    );
            }
            return s;
        }
        #endregion
    }
}
