using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// A transducer that maps an input sequence to an output sequence
    /// </summary>
    public class SimpleComposeAutomaton : IAutomaton
    {
        private IAutomaton m_left;
        private IAutomaton m_right;
        /// <summary>
        /// Composed states are built lazily on first GetState and kept here by composed ID.
        /// </summary>
        private Dictionary<int, ArrayState> m_states;
        /// <summary>
        /// Maps a (left ID, right ID) pair to its composed ID. m_oldNames holds the reverse,
        /// indexed by composed ID. Both always grow together, so the dictionary's Count is the next
        /// free ID.
        /// </summary>
        private Dictionary<Collections.Pair<int, int>, int> m_stateRename;
        private List<Collections.Pair<StateId, StateId>> m_oldNames;
        private ISemiring m_semiring;

        private StateId m_initial;

        /// <summary>
        /// create a composition of two transducers
        /// !!! left transducer's outut alphabet must be encoded with the exact same encoding as the right's input alphabet !!!
        /// (this may require you to map left's output encoded with right's input alphabet)
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public SimpleComposeAutomaton(IAutomaton left, IAutomaton right, ISemiring s)
        {
            m_left = left;
            m_right = right;
            m_states = new Dictionary<int, ArrayState>();
            m_stateRename = new Dictionary<Collections.Pair<int, int>, int>();
            m_oldNames = new List<Collections.Pair<StateId, StateId>>();
            m_semiring = s;
            // The initial pair is registered first, so the initial composed state always gets ID
            // 0.
            m_initial = FindOrCreateStateId(left.InitialState, right.InitialState);
        }
        
        #region IAutomaton Members

        public IAlphabet InputAlphabet
        {
            get { return m_left.InputAlphabet; }
        }

        public IAlphabet OutputAlphabet
        {
            get { return m_right.OutputAlphabet; }
        }

        public StateId InitialState
        {
            get { return m_initial; }
        }

        public IState GetState(StateId sid)
        {
            // Only IDs handed out by FindOrCreateStateId can be resolved through m_oldNames. Any
            // higher index throws from the list.
            if (sid.ID < 0) 
                throw new ArgumentException();

            ArrayState s;
            if (!m_states.TryGetValue(sid.ID, out s))
            {
                s = new ArrayState(sid);
                m_states[sid.ID] = s;

                //create state
                IState leftState = m_left.GetState(m_oldNames[sid.ID].First);
                IState rightState = m_right.GetState(m_oldNames[sid.ID].Second);

                // A composed state is final only when both sides are final, and its final weight
                // is the semiring product of the two.
                s._final = leftState.Final && rightState.Final;
                s._weight = m_semiring.Mul(leftState.FinalWeight, rightState.FinalWeight);
                // Matches left output ID against right input ID. Epsilon is joined like any other
                // label. Every matching pair yields an arc: 2 left arcs with output 5 and 3 right
                // arcs with input 5 give 6 arcs. Reaching a new target pair only registers an ID,
                // and its state is built later.
                s._arcs.AddRange(
                    // all pairs of arcs wth same label
                    leftState.Arcs.Join(
                        rightState.Arcs,
                        aLeft => aLeft.Output.ID, // left output equals
                        aRight => aRight.Input.ID, // right input  
                        (aLeft, aRight) => new Arc()
                        {
                            Input = aLeft.Input,
                            Output = aRight.Output,
                            Target = FindOrCreateStateId(aLeft.Target, aRight.Target),
                            Weight = m_semiring.Mul(aLeft.Weight, aRight.Weight)
                        }));
            }
            return s;
        }

        private StateId FindOrCreateStateId(StateId sLeft, StateId sRight)
        {
            Collections.Pair<int, int> pair = new Collections.Pair<int, int>(sLeft.ID, sRight.ID);
            int id;
            if (!m_stateRename.TryGetValue(pair, out id))
            {
                // IDs are dense from 0 in first-seen order.
                id = m_stateRename.Count;
                m_stateRename[pair] = id;
                m_oldNames.Add(new Collections.Pair<StateId, StateId>(sLeft, sRight));
            }
            return new StateId(id);
        }

        #endregion
    }
}
