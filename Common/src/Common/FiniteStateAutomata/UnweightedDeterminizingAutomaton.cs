using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// Determinizes an automaton lazily by the subset construction. The (input, output) label
    /// pair of an arc is taken as one symbol and epsilon/epsilon arcs as empty moves; weights are
    /// dropped: every arc and final state gets the semiring's One.
    /// An 'Other' input matches every symbol that its state has no arc for, and an 'Other' output
    /// writes the symbol read; the states made here keep that meaning.
    /// </summary>
    public class UnweightedDeterminizingAutomaton : IAutomaton
    {
        private IAutomaton m_orig;
        private ISemiring m_semiring;
        private Dictionary<int, ArrayState> m_states;
        private Dictionary<StateIdSet, int> m_setIds;
        private List<StateIdSet> m_sets;

        private StateId m_initial;

        /// <summary>
        /// Creates the determinized view of orig; states are made as they are asked for.
        /// </summary>
        public UnweightedDeterminizingAutomaton(IAutomaton orig, ISemiring semiring)
        {
            m_orig = orig;
            m_semiring = semiring;
            m_states = new Dictionary<int, ArrayState>();
            m_setIds = new Dictionary<StateIdSet, int>();
            m_sets = new List<StateIdSet>();
            // m_sets is empty here, so the closure of the original initial state always gets ID 0.
            m_initial = FindOrCreateStateId(Closure(new StateId[] { orig.InitialState }));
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
            get { return m_initial; }
        }

        public IState GetState(StateId sid)
        {
            // Valid IDs are exactly those handed out by FindOrCreateStateId, which are dense from
            // 0.
            if (sid.ID < 0 || sid.ID >= m_sets.Count)
                throw new ArgumentException();

            ArrayState s;
            // Each state is built once and cached; its arcs may create new set IDs, whose states
            // are built only when asked for.
            if (!m_states.TryGetValue(sid.ID, out s))
            {
                s = new ArrayState(sid);
                m_states[sid.ID] = s;

                List<IState> origStates = m_sets[sid.ID].States.Select(id => m_orig.GetState(id)).ToList();
                // Final if any member is final; original final weights are dropped for One or
                // Zero.
                s._final = origStates.Any(os => os.Final);
                s._weight = s._final ? m_semiring.One : m_semiring.Zero;

                // per original state: its arcs that read or write, and the symbols it has arcs for
                List<List<Arc>> arcs = origStates
                    .Select(os => os.Arcs.Where(a => !IsEmptyMove(a)).ToList()).ToList();
                // Kept per original state so that an Other arc is blocked only by explicit arcs of
                // its own state, not of the others in the set.
                List<HashSet<LabelId>> explicitInputs = arcs
                    .Select(l => new HashSet<LabelId>(l.Select(a => a.Input).Where(IsSymbol))).ToList();

                // Example: p has a:x and Other:Other, q has b:y. Labels are a:x, b:y, a:a, b:b,
                // Other:Other. For b:b only p's Other arc matches; for a:a nothing does, since p
                // has an explicit a.
                foreach (Pair<LabelId, LabelId> label in Labels(arcs.SelectMany(l => l).ToList()))
                {
                    List<StateId> targets = new List<StateId>();
                    for (int i = 0; i < arcs.Count; i++)
                    {
                        targets.AddRange(arcs[i]
                            .Where(a => Matches(a, label, explicitInputs[i]))
                            .Select(a => a.Target));
                    }
                    // A label gathered from the whole set may match no arc, as a:a above; no arc
                    // is made for it.
                    if (targets.Count == 0)
                        continue;

                    s._arcs.Add(new Arc()
                    {
                        Input = label.First,
                        Output = label.Second,
                        Weight = m_semiring.One,
                        Target = FindOrCreateStateId(Closure(targets))
                    });
                }
            }
            return s;
        }

        #endregion

        /// <summary>
        /// The labels leaving a set of states: those on its arcs, and, where an 'Other' arc
        /// may read a symbol that another state of the set has an arc for, that symbol with
        /// the 'Other' arc's output.
        /// </summary>
        private List<Pair<LabelId, LabelId>> Labels(List<Arc> arcs)
        {
            List<Pair<LabelId, LabelId>> labels = new List<Pair<LabelId, LabelId>>();
            HashSet<Pair<LabelId, LabelId>> seen = new HashSet<Pair<LabelId, LabelId>>();
            Action<LabelId, LabelId> add = delegate(LabelId input, LabelId output)
            {
                Pair<LabelId, LabelId> label = new Pair<LabelId, LabelId>(input, output);
                if (seen.Add(label))
                    labels.Add(label);
            };

            // Distinct gives one derived label per symbol and Other output.
            List<LabelId> otherOutputs = arcs
                .Where(a => a.Input == LabelId.Other).Select(a => a.Output).Distinct().ToList();
            foreach (Arc a in arcs.Where(a => a.Input != LabelId.Other))
            {
                add(a.Input, a.Output);
            }
            foreach (LabelId symbol in arcs.Select(a => a.Input).Where(IsSymbol).Distinct().ToList())
            {
                foreach (LabelId output in otherOutputs)
                {
                    // An Other output on an Other arc writes the symbol read, re-encoded into the
                    // output alphabet.
                    add(symbol, output == LabelId.Other ? Copy(symbol) : output);
                }
            }
            foreach (LabelId output in otherOutputs)
            {
                // Other:output stays so symbols no member has an arc for keep following the Other
                // arcs.
                add(LabelId.Other, output);
            }
            return labels;
        }

        /// <summary>
        /// True if the arc, leaving a state with arcs for the given symbols, takes the label.
        /// </summary>
        private bool Matches(Arc arc, Pair<LabelId, LabelId> label, HashSet<LabelId> explicitInputs)
        {
            if (arc.Input != LabelId.Other)
                return arc.Input == label.First && arc.Output == label.Second;

            // An Other label matches Other arcs by output alone.
            if (label.First == LabelId.Other)
                return arc.Output == label.Second;
            // On a concrete symbol an Other arc fires only if its own state has no explicit arc
            // for that symbol.
            if (!IsSymbol(label.First) || explicitInputs.Contains(label.First))
                return false;
            return label.Second == (arc.Output == LabelId.Other ? Copy(label.First) : arc.Output);
        }

        /// <summary>
        /// The output label that writes the symbol of an input label.
        /// </summary>
        private LabelId Copy(LabelId input)
        {
            return Operations.Reencode(m_orig.OutputAlphabet, input, m_orig.InputAlphabet);
        }

        private static bool IsSymbol(LabelId lid)
        {
            return lid.ID >= 0;
        }

        private static bool IsEmptyMove(Arc a)
        {
            // Only epsilon:epsilon is an empty move; an arc with one epsilon side is kept as a
            // label.
            return a.Input == LabelId.Epsilon && a.Output == LabelId.Epsilon;
        }

        /// <summary>
        /// The given states with all states reachable from them by empty moves.
        /// </summary>
        private StateIdSet Closure(IEnumerable<StateId> sids)
        {
            StateIdSet set = new StateIdSet();
            Stack<StateId> todo = new Stack<StateId>(sids);
            while (todo.Count > 0)
            {
                StateId sid = todo.Pop();
                // A state may be pushed more than once; the check stops repeats and cycles.
                if (set.Contains(sid))
                    continue;
                set.Add(sid);
                foreach (Arc a in m_orig.GetState(sid).Arcs)
                {
                    if (IsEmptyMove(a))
                        todo.Push(a.Target);
                }
            }
            return set;
        }

        private StateId FindOrCreateStateId(StateIdSet set)
        {
            int id;
            if (!m_setIds.TryGetValue(set, out id))
            {
                id = m_sets.Count;
                m_setIds[set] = id;
                m_sets.Add(set);
            }
            return new StateId(id);
        }
    }
}
