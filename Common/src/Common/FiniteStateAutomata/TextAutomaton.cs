using System.Collections.Generic;
using System.Linq;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// An automaton copied into memory state by state: the states reachable from the
    /// original's initial state, numbered 0..n-1 in the order they are reached (the initial
    /// state is 0), with the arcs leading to them renumbered alike.
    /// </summary>
    public class TextAutomaton : IAutomaton
    {
        private IAlphabet m_input;
        private IAlphabet m_output;
        internal List<ArrayState> m_states;

        /// <summary>
        /// Copies every state of the original reachable from its initial state.
        /// </summary>
        public TextAutomaton(IAutomaton orig)
        {
            m_input = orig.InputAlphabet;
            m_output = orig.OutputAlphabet;
            m_states = new List<ArrayState>();

            // renumber maps an original ID to its new index; origIds[i] is the original of new
            // state i.
            Dictionary<int, int> renumber = new Dictionary<int, int>();
            List<StateId> origIds = new List<StateId>();
            renumber[orig.InitialState.ID] = 0;
            origIds.Add(orig.InitialState);

            // breadth first: origIds grows while it is read
            for (int i = 0; i < origIds.Count; i++)
            {
                IState os = orig.GetState(origIds[i]);
                // States are built in index order, so m_states[i] holds new state i.
                ArrayState ns = new ArrayState(new StateId(i));
                ns._final = os.Final;
                ns._weight = os.FinalWeight;
                foreach (Arc arc in os.Arcs.ToList())
                {
                    int target;
                    // A target seen for the first time gets the next number and is queued, so each
                    // reachable state is copied once even on cycles.
                    if (!renumber.TryGetValue(arc.Target.ID, out target))
                    {
                        target = origIds.Count;
                        renumber[arc.Target.ID] = target;
                        origIds.Add(arc.Target);
                    }
                    ns._arcs.Add(new Arc()
                    {
                        Input = arc.Input,
                        Output = arc.Output,
                        Weight = arc.Weight,
                        Target = new StateId(target)
                    });
                }
                m_states.Add(ns);
            }
        }

        #region IAutomaton Members

        public IAlphabet InputAlphabet
        {
            get { return m_input; }
        }

        public IAlphabet OutputAlphabet
        {
            get { return m_output; }
        }

        public StateId InitialState
        {
            get { return new StateId(0); }
        }

        public IState GetState(StateId sid)
        {
            return m_states[sid.ID];
        }

        #endregion
    }
}
