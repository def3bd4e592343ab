/*
 * Wraps an automaton so that only arc output labels are re-encoded into a desired output alphabet.
 * Input labels, the input alphabet, state ids, targets, weights and finality come straight from
 * the wrapped automaton. It is the one-sided counterpart of MapInputOutputAutomaton: the
 * constructor builds a single rename delegate, GetState passes it to a new StateWrapper on each
 * call, and Arcs applies it lazily per enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// An automaton that maps original one's outputs
    /// according to a fixed mapping, that assigns new transition output label to each
    /// old output label.
    /// </summary>
    public class MapOutputAutomaton : IAutomaton
    {
        private IAutomaton m_orig;
        private IAlphabet m_outputAlphabet;
        private Func<LabelId, LabelId> m_rename;

        /// <summary>
        /// Initializes a new instance of the <see cref="Common.FiniteStateAutomata.MapOutputAutomaton"/> class.
        /// </summary>
        public MapOutputAutomaton(IAutomaton input,
            IAlphabet desiredOutput)
        {
            m_orig = input;
            m_outputAlphabet = desiredOutput;
            // Reencode receives the desired output alphabet, then the label, then the wrapped
            // automaton's output alphabet. The lambda reads these fields at call time.
            m_rename = lid => Operations.Reencode(m_outputAlphabet, lid, m_orig.OutputAlphabet);
        }

        #region IAutomaton implementation
        public IAlphabet InputAlphabet
        {
            // Inputs are never renamed, so the input alphabet stays the original one.
            get { return m_orig.InputAlphabet; }
        }

        public IAlphabet OutputAlphabet
        {
            get { return m_outputAlphabet; }
        }

        public StateId InitialState
        {
            get { return m_orig.InitialState; }
        }

        public IState GetState(StateId sid)
        {
            // The same rename delegate is shared by every wrapper, and sid is forwarded without
            // renumbering.
            return new StateWrapper(m_orig.GetState(sid), m_rename);
        }
        #endregion
        private class StateWrapper : IState
        {
            private IState m_origstate;
            private Func<LabelId, LabelId> m_rename;
            public StateWrapper(IState orig,
                Func<LabelId, LabelId> rename)
            {
                m_origstate = orig;
                m_rename = rename;
            }

            #region IState implementation

            public StateId Id
            {
                get { return m_origstate.Id; }
            }

            public IEnumerable<Arc> Arcs
            {
                get
                {
                    return m_origstate.Arcs.Select(delegate (Arc arc)
                    {
                        // Only Output goes through the rename. An arc x/y keeps input x and gets y
                        // re-encoded into the desired output alphabet, with target and weight
                        // unchanged.
                        return new Arc
                        {
                            Input = arc.Input,
                            Output = m_rename(arc.Output),
                            Target = arc.Target,
                            Weight = arc.Weight
                        };
                    });
                }
            }

            public bool Final
            {
                get { return m_origstate.Final; }
            }

            public Common.FiniteStateAutomata.Weight FinalWeight
            {
                get { return m_origstate.FinalWeight; }
            }
            #endregion
        }
    }
}
