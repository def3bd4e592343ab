using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.Utils;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// Minimizes an already determinized(!) automaton using Hopcroft minimization, but without laziness.
    /// </summary>
    public class NonLazyUnweightedMinimizingAutomaton : IAutomaton
    {
		private IAlphabet m_input;
		private IAlphabet m_output;
		private List<ArrayState> m_states;
		private StateId m_initial;



		/// <summary>
		/// Minimizes the given determinized automaton, and encapsulates it in this minimized version.
		/// </summary>
		/// <param name="orig"></param>
		public NonLazyUnweightedMinimizingAutomaton(IAutomaton orig)
        {
            //convert to string automaton first (which is the "normalized" format on which the rest works)
            TextAutomaton ta = new TextAutomaton(orig);
            orig = null;

            //create the partition
            Partition old = CreateBasicPartition(ta);

            //refine as much as possible
            Partition cur;
            while (true)
            {
                cur = Refine(old, ta);
                // Refine only splits classes, so an unchanged count means no class split and the
                // partition is stable. At that point old and cur hold the same classes.
                if (cur.Classes.Count == old.Classes.Count) 
                    break;
                old = cur;
            }


            //Build the new automaton out of our string automaton and our partition.
            m_input = ta.InputAlphabet;
            m_output = ta.OutputAlphabet;
            m_states = new List<ArrayState>();
			
			// A class is judged by any one member, because members share finality and the arc
			// signature.
			bool[] reachesAccept = new bool[old.Classes.Count];
			int[] mapping = new int[old.Classes.Count];
			for (int i = 0; i < old.Classes.Count; i++)
			{
                mapping[i] = -1;
                IState s = ta.GetState(old.Classes[i].States.First());



                // Dead means non-final with every arc staying inside its own class. A non-final
                // state with no arcs counts as dead.
                reachesAccept[i] = ! IsDeadState(i, s, ta, old);
			}

            //capture the start state. This will recursively capture all other states
            m_initial = Capture(ta, ta.InitialState, old, mapping, reachesAccept);
        }

        private bool IsDeadState(int classid, IState state, TextAutomaton ta, Partition p)
        {
            if (state.Final) return false;

 	        return state.Arcs
                .Select(a => p.ClassId(a.Target))
                .All(clid => clid == classid);
        }

        /// <summary>
        /// Capture, adding only states as we reach them using recursion
        /// </summary>
        /// <param name="ta"></param>
        /// <param name="sid"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        private StateId Capture(TextAutomaton ta, StateId sid, Partition p, int[] statemapping, bool[] reachesAccept)
        {
            int classid = p.ClassId(sid);
            int newid = statemapping[classid];
            if (newid != -1) return new StateId(newid);
            
            
            //get the state
            IState s = ta.GetState(sid);

            //prepare the new state
            newid = statemapping[classid] = m_states.Count;
            ArrayState ns = new ArrayState(new StateId(newid));
            m_states.Add(ns);

            // Finality is taken from whichever member of the class is reached first; all members
            // share it.
            ns._final = s.Final;
            ns._weight = s.FinalWeight;
            foreach (Arc arc in s.Arcs)
            {
                // an arc into a dead state stays where an 'Other' arc would read its label instead
                if (reachesAccept[p.ClassId(arc.Target)] ||
                    s.Arcs.Any(a => a.Input == LabelId.Other && reachesAccept[p.ClassId(a.Target)]))
                {
                    StateId nstarg = Capture(ta, arc.Target, p, statemapping, reachesAccept);
                    ns._arcs.Add(new Arc()
                        {
                            Input = arc.Input,
                            Output = arc.Output,
                            Target = nstarg,
                            Weight = arc.Weight
                        });
                }
            }
            return new StateId(newid);
        }

        /// <summary>
        /// Basic partition that contains all states that accept, and those that don't
        /// 
        /// </summary>
        private Partition CreateBasicPartition(TextAutomaton ta)
        {
            Partition basicPartition = new Partition();

            StateIdSet accepting = new StateIdSet();
            StateIdSet rejecting = new StateIdSet();
            // Reads TextAutomaton's state list directly, since its states are numbered 0 to
            // Count-1.
            for (int i = 0; i < ta.m_states.Count; i++)
            {
                StateId sid = new StateId(i);
                IState s = ta.GetState(sid);
                if (s.Final) accepting.Add(sid);
                else rejecting.Add(sid);
            }
            // Empty blocks are left out, so an automaton whose states are all final, or all
            // non-final, starts with one class.
            if (rejecting.Count > 0) basicPartition.Classes.Add(rejecting);
            if (accepting.Count > 0) basicPartition.Classes.Add(accepting);
            return basicPartition;
        }

        internal class Partition
        {
            internal List<StateIdSet> Classes = new List<StateIdSet>();

            /// <summary>
            /// Find the class id of a certain state in this partition
            /// </summary>
            /// <param name="sid"></param>
            /// <returns></returns>
            internal int ClassId(StateId sid)
            {
                // Each lookup scans the classes in order, costing one Contains per class before
                // the match.
                for (int i = 0; i < this.Classes.Count; i++)
                {
                    if (Classes[i].Contains(sid)) return i;
                }
                throw new InvalidOperationException("Internal error: partition does not contain all states!");
            }

            public override string ToString()
            {
                return Classes.Select(c => c.ToString()).Join("  ||  ");
            }
        }

        /// <summary>
        /// Refine the given partition by partitioning each class further according to the transition signature
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        private NonLazyUnweightedMinimizingAutomaton.Partition Refine(NonLazyUnweightedMinimizingAutomaton.Partition p, TextAutomaton ta)
        {
            Partition np = new Partition();

            foreach (StateIdSet c in p.Classes)
            {
                //partition this class into those that now have the same mapping (this class id and label ID => destination class id) 
                foreach (IGrouping<string, StateId> subclass in c.States.GroupBy(s => TransitionSig(s, ta, p)))
                {
                    np.Classes.Add(new StateIdSet(subclass));
                }
            }
            return np;
        }

        private string TransitionSig(StateId sid, TextAutomaton ta, Partition p)
        {
            //For the given state, determine all (input-arc ID, output-arc ID) -> target classid arc labels
            //then sort them, append them, and return that.
            IState state = ta.GetState(sid);

            StringBuilder sb = new StringBuilder();
            // The target's class goes into the signature rather than the target itself, so states
            // whose targets are equivalent stay together.
            var triples = state.Arcs.Select(arc => new Triple<LabelId, LabelId, int>(arc.Input, arc.Output, p.ClassId(arc.Target)))
                .OrderBy(t => t, new TripleComparer());

            foreach (Triple<LabelId, LabelId, int> t in triples)
            {
                // Separators keep fields apart: labels 1 and 23 give a different string from
                // labels 12 and 3.
                sb.AppendFormat("{0}\t{1}\t{2}\n", t.First, t.Second, t.Third);
            }
            return sb.ToString();
        }

        #region IAutomaton members
		public IAlphabet InputAlphabet { get { return m_input; } }

		public IAlphabet OutputAlphabet { get { return m_output; } }

		public StateId InitialState { get { return m_initial; } }

		public IState GetState(StateId sid) { return m_states[sid.ID]; }
		#endregion

        internal class TripleComparer : IComparer<Triple<LabelId, LabelId, int>>
        {
            public int Compare(Triple<LabelId, LabelId, int> x, Triple<LabelId, LabelId, int> y)
            {
                //Sort on first
                int first = x.First.ID - y.First.ID;
                if (first != 0) return first;

                //then on second
                int second = x.Second.ID - y.Second.ID;
                if (second != 0) return second;

                //then on third
                return x.Third - y.Third;
            }
        }
    }
}
