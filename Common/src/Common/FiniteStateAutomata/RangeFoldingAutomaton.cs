/*
 * Presents a transducer's output side as an acceptor. Each arc's input label is replaced by its
 * output label, and the input alphabet becomes the original output alphabet. States, targets,
 * weights and finality are passed through, and arcs are rebuilt lazily on every read of Arcs.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common.FiniteStateAutomata
{
    public class RangeFoldingAutomaton : IAutomaton
    {
        private class StateWrapper : IState
        {
            private IState _origState;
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
                get {
                    // The original input label is discarded: an arc a:b becomes b:b with the same
                    // weight and target.
                    return _origState.Arcs.Select(a => new Arc()
                    {
						Input = a.Output,
                        Output = a.Output,
                        Weight = a.Weight,
                        Target = a.Target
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

        private IAutomaton m_orig;

        public RangeFoldingAutomaton(IAutomaton orig)
        {
            m_orig = orig;
        }

        #region IAutomaton Members

        public IAlphabet InputAlphabet
        {
            // This must be the output alphabet, because the relabelled arc inputs are now
            // output-alphabet ids.
            get { return m_orig.OutputAlphabet; }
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
            return new StateWrapper(m_orig.GetState(sid));
        }

        #endregion
    }
}
