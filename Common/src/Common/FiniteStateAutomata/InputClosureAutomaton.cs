using System.Collections.Generic;
using System.Linq;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// An automaton that allows to change an input alphabet.
    /// 
    /// This automaton takes a deterministic input-closed automaton.
    /// The result can be composed with an arbitrary input, the only
    /// function of this class is to allow to use 'Other' transitions.
    ///
    /// Imagine the original automaton A has input tape alphabet tape1,
    /// output tape2, and you want to take a composition A o T where T
    /// is a transducer that produces symbols from alphabet tape1. A o T,
    /// only has paths corresponding to the symbols produced by T, but
    /// other symbols are not allowed. This class creates a wrapper B,
    /// which reads from a tape with some alphabet Alpha1 and produce
    /// symbols from an alphabet Alpha2. B can be composed with T, and
    /// the arcs signed with 'Other' in B match all symbols in T with
    /// the exception of Alpha1.
    /// </summary>
    public class InputClosureAutomaton : IAutomaton
    {
        private IAutomaton m_orig;

        /// <summary>
        /// A single fail state is created up front and returned for every request of id 0.
        /// </summary>
        private FailState m_fail;

        /// <summary>
        /// Creates a new input closure wrapper.
        /// </summary>
        /// <param name="orig">Original automaton.</param>
        public InputClosureAutomaton(IAutomaton orig)
        {
            m_orig = orig;
            // The alphabets are taken from the original once, at construction.
            m_fail = new FailState(m_orig.InputAlphabet, m_orig.OutputAlphabet);
        }

        #region IAutomaton implementation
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
            // Original ids are shifted up by one so that id 0 is free for the fail state. For
            // example, an original initial state 0 becomes 1.
            get { return Increment(m_orig.InitialState); }
        }

        public IState GetState(StateId sid)
        {
            // Id 0 is the fail state. Any other id is shifted back by one before it is looked up
            // in the original.
            if (sid.ID == 0)
            {
                return m_fail;
            }
            else
            {
                return new StateWrapper(m_orig.GetState(Decrement(sid)), new StateId(0), InputAlphabet, OutputAlphabet);
            }
        }
        #endregion

        /// <summary>
        /// Negative ids pass through both directions unchanged, so Increment and Decrement invert
        /// each other. Decrement is never reached with id 0 because GetState handles 0 first.
        /// </summary>
        private static StateId Increment(StateId stateId)
        {
            if (stateId.ID < 0)
            {
                return stateId;
            }
            else
            {
                return new StateId(stateId.ID + 1);
            }
        }

        private static StateId Decrement(StateId stateId)
        {
            if (stateId.ID < 0)
            {
                return stateId;
            }
            else
            {
                return new StateId(stateId.ID - 1);
            }
        }

        private class StateWrapper : IState
        {
            private IState _origState;

            private StateId _failId;

            private IAlphabet _inputAlphabet;
            private IAlphabet _outputAlphabet;

            internal StateWrapper(IState origStat, StateId failId,
                IAlphabet input, IAlphabet output)
            {
                _origState = origStat;
                _failId = failId;
                _inputAlphabet = input;
                _outputAlphabet = output;
            }
            #region IState implementation

            public StateId Id
            {
                // The reported id is the shifted one, matching what GetState and arc targets use.
                get { return InputClosureAutomaton.Increment(_origState.Id); }
            }

            public IEnumerable<Arc> Arcs
            {
                get
                {
                    bool haveOtherArc = false;
                    foreach (Arc a in _origState
                        .Arcs.Select(delegate(Arc orig)
                        {
                            return new Arc
                            {
                                Input = orig.Input,
                                Output = orig.Output,
                                Weight = orig.Weight,
                                Target = InputClosureAutomaton.Increment(orig.Target)
                            };
                        }))
                    {
                        // Only the input label is checked, so an original Other arc with any
                        // output suppresses the added fallback.
                        if (a.Input == LabelId.Other)
                        {
                            haveOtherArc = true;
                        }
                        yield return a;

                    }
                    // Always treat the 'Other' symbol explicitly
                    if (!haveOtherArc)
                    {
                        // This fallback arc is emitted only after all original arcs have been
                        // enumerated. It sends unmatched symbols to the fail state with weight 0
                        // and copies Other to the output.
                        Arc newa;
                        newa.Input = LabelId.Other;
                        newa.Output = LabelId.Other;
                        newa.Weight = new Weight(0.0F);
                        newa.Target = _failId;
                        yield return newa;
                    }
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

        /// <summary>
        /// The fail state is a non-final sink that loops on Other, so any path that enters it can
        /// never be accepted.
        /// </summary>
        private class FailState : IState
        {
            private IAlphabet m_inputAlphabet;
            private IAlphabet m_outputAlphabet;

            internal FailState(IAlphabet input,
                IAlphabet output)
            {
                m_inputAlphabet = input;
                m_outputAlphabet = output;
            }
            #region IState implementation

            public StateId Id
            {
                get { return new StateId(0); }
            }

            public IEnumerable<Arc> Arcs
            {
                get
                {
                    Arc newa;
                    newa.Input = LabelId.Other;
                    newa.Output = LabelId.Other;
                    newa.Weight = new Weight(0.0F);
                    newa.Target = Id;
                    yield return newa;
                }
            }

            public bool Final
            {
                get { return false; }
            }

            public Weight FinalWeight
            {
                get { return new Weight(0.0F); }
            }
            #endregion
        }
    }
}
