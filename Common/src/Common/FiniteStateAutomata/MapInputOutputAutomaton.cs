/*
 * Presents an existing automaton under new input and output alphabets by re-encoding every arc
 * label through Operations.Reencode. States, targets, weights and finality are kept as they are.
 * The constructor builds the two renaming delegates once, and GetState hands them to a fresh
 * StateWrapper on each call. The wrapper's Arcs applies them lazily on every enumeration. State
 * ids and the initial state are those of the wrapped automaton.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// An automaton that maps original one's inputs and outputs
    /// according to a fixed mapping, that assigns new transition input and
    /// output labels to old input/output label pairs.
    /// </summary>
    public class MapInputOutputAutomaton : IAutomaton
    {
        private IAutomaton m_orig;
        private IAlphabet m_inputAlphabet;
        private IAlphabet m_outputAlphabet;
        private Func<LabelId, LabelId> m_renameIn;
        private Func<LabelId, LabelId> m_renameOut;

        /// <summary>
        /// Initializes a new instance of the <see cref="Common.FiniteStateAutomata.MapInputOutputAutomaton"/> class.
        /// </summary>
        public MapInputOutputAutomaton(IAutomaton input,
            IAlphabet desiredInput,
            IAlphabet desiredOutput)
        {
            m_orig = input;
            m_inputAlphabet = desiredInput;
            m_outputAlphabet = desiredOutput;
            // Each lambda reads the fields when it is invoked, not when it is created. Reencode
            // receives the desired alphabet first, then the label, then the wrapped automaton's
            // matching alphabet.
            m_renameIn = lid => Operations.Reencode(m_inputAlphabet, lid, m_orig.InputAlphabet);
            m_renameOut = lid => Operations.Reencode(m_outputAlphabet, lid, m_orig.OutputAlphabet);
        }

        #region IAutomaton implementation
        public IAlphabet InputAlphabet
        {
            get { return m_inputAlphabet; }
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
            // The sid is passed through unchanged, so Target ids in the mapped arcs still address
            // states when they are fed back into this wrapper.
            return new StateWrapper(m_orig.GetState(sid), m_renameIn, m_renameOut);
        }
        #endregion

        private class StateWrapper : IState
        {
            private IState m_origstate;
            private Func<LabelId, LabelId> m_renameIn;
            private Func<LabelId, LabelId> m_renameOut;
            public StateWrapper(IState orig, Func<LabelId, LabelId> renameIn,
                Func<LabelId, LabelId> renameOut)
            {
                m_origstate = orig;
                m_renameIn = renameIn;
                m_renameOut = renameOut;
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
                        // Input and output are renamed independently, each through its own pair of
                        // alphabets. Target and Weight are copied unchanged.
                        return new Arc
                        {
                            Input = m_renameIn(arc.Input),
                            Output = m_renameOut(arc.Output),
                            Target = arc.Target,
                            Weight = arc.Weight
                        };
                    });
                }
            }

            /// <summary>
            /// Finality and final weight come from the wrapped state untouched, because only labels
            /// are remapped.
            /// </summary>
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
