using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Utils;

namespace Common.FiniteStateAutomata
{
    public static class Operations
    {
        /// <summary>
        /// Epsilon and Other pass through unchanged; any other label is looked up by its symbol in
        /// oldAlphabet and encoded in newAlphabet.
        /// </summary>
        public static LabelId Reencode(this IAlphabet newAlphabet, LabelId lid, IAlphabet oldAlphabet)
        {
            if (lid.ID == LabelId.Epsilon.ID) return lid;
            if (lid.ID == LabelId.Other.ID) return lid;
            return newAlphabet.Encode(oldAlphabet.GetSymbol(lid));
        }

        /// <summary>
        /// Pretty prints the given automaton (DEBUG ONLY)
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public static string PrettyPrint(this IAutomaton a)
        {
            StringBuilder sb = new StringBuilder();

            HashSet<StateId> visited = new HashSet<StateId>();

            PrettyPrintHelper(a, a.InitialState, sb, visited);

            return sb.ToString();
        }

        /// <summary>
        /// Recursive helper for pretty printing
        /// </summary>
        /// <param name="stateId"></param>
        /// <param name="sb"></param>
        /// <param name="visited"></param>
        private static void PrettyPrintHelper(IAutomaton a, StateId stateId, StringBuilder sb, HashSet<StateId> visited)
        {
            // Marking before printing means each state prints once, so cycles do not loop.
            if (AlreadyVisited(stateId, visited)) return;

            IState state = a.GetState(stateId);
            sb.AppendLine("State " + stateId.ToString() + (state.Final ? " = FINAL/" + state.FinalWeight : ""));

            // A set, so a target reached by several arcs is recursed into once from here; sorting
            // by ID keeps the output order independent of hash order.
            HashSet<StateId> newIds = new HashSet<StateId>();
            foreach (Arc arc in state.Arcs)
            {
                sb.AppendLine(string.Format("--{0}/{1}-->{2} w={3}",
                    arc.Input.ToString(a.InputAlphabet),
                    arc.Output.ToString(a.OutputAlphabet),
                    arc.Target, arc.Weight));
                newIds.Add(arc.Target);
            }

            foreach (StateId id in newIds.OrderBy(s => s.ID))
            {
                // Recursion depth grows with the longest chain of newly reached states.
                PrettyPrintHelper(a, id, sb, visited);
            }
        }

        /// <summary>
        /// Add a state the visited list. If it has already been visited, returns true
        /// </summary>
        private static bool AlreadyVisited(StateId stateId, HashSet<StateId> visited)
        {
            if (visited.Contains(stateId)) return true;
            visited.Add(stateId);
            return false;
        }


        /// <summary>
        /// Print a single path through the automaton, until the first possible final state
        /// </summary>
        /// <param name="first"></param>
        /// <returns></returns>
        public static string PrintSinglePath(this IAutomaton first)
        {
            string path = null;
            PrintSinglePathHelper(first, first.InitialState, new Stack<Arc>(), ref path);
            return path;
        }

        /// <summary>
        /// Depth first search; returns true at the first final state it reaches and sets path then,
        /// so path stays null when no final state is found. A final initial state gives "".
        /// </summary>
        private static bool PrintSinglePathHelper(IAutomaton first, StateId cur, Stack<Arc> arcStack, ref string path)
        {
            IState state = first.GetState(cur);
            
            if (state.Final)
            {
                path = "";
                // A Stack enumerates top first, so Reverse yields the arcs in path order.
                foreach (Arc arc in arcStack.Reverse())
                {
                    if (arc.Output.ID != LabelId.Epsilon.ID)
                        path += first.OutputAlphabet.GetSymbol(arc.Output);
                }
                return true;
            }

            foreach (Arc a in state.Arcs)
            {
                // Arcs back to the initial state or to a state already on the current path are
                // skipped, so the search cannot cycle; a state may still be entered again from
                // another branch.
                if (a.Target.Equals(first.InitialState) || arcStack.Any(s => s.Target.Equals(a.Target)))
                    continue;
                arcStack.Push(a);
                if (PrintSinglePathHelper(first, a.Target, arcStack, ref path))
                {
                    return true;
                }
                // Popping on failure keeps the stack equal to the current path.
                arcStack.Pop();
            }
            return false;
        }
        /// <summary>
        /// Create a priority union of two machines: the first machine has priority, and the second machine only outputs those things that the
        /// first machine does not output.
        /// </summary>
        /// <param name="first"></param>
        /// <param name="second"></param>
        /// <returns></returns>
        public static IAutomaton PriorityUnion(this IAutomaton first, IAutomaton second)
        {
            // Domain(first) accepts the inputs first accepts and its complement accepts the rest;
            // composing that with second keeps only second's paths on inputs first rejects.
            return Union(first, Compose(Complement(Domain(first)), second, new ProbSemiring()));
        }

        #region Machine construction
        /// <summary>
        /// Builds (N B)* N, where B rewrites before to after and N accepts text with no occurrence
        /// of before, so every occurrence is rewritten.
        /// </summary>
        public static IAutomaton GlobalReplace(string before, string after)
        {
            using (Timer timer = new Timer("Building global replace"))
            {
                StringAutomaton beforeAfter = new StringAutomaton(before, after);
                // The domain of the before/after transducer recognizes before itself.
                IAutomaton possiblyBeforeIsh = GlobalComplement(beforeAfter.Domain());
                IAutomaton combiQuick = possiblyBeforeIsh.Concatenate(beforeAfter).KleeneStar().Concatenate(possiblyBeforeIsh);

                return combiQuick.DeterminizeMinimzerRecognizer();
            }
        }

        /// <summary>
        /// Create a new automaton from a single string
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static IAutomaton StringRecognizer(string s)
        {
            return new StringAutomaton(s, s);
        }

        /// <summary>
        /// Create a new automaton from multiple strings
        /// </summary>
        /// <param name="strs"></param>
        /// <returns></returns>
        public static IAutomaton StringSetRecognizer(params string[] strs)
        {
            // With no strings this is UnionAll of nothing, a machine that accepts nothing.
            return UnionAll(strs.Select(s=>StringRecognizer(s)).ToArray());
        }

        /// <summary>
        /// Create a transducer that copies input to output
        /// </summary>
        /// <returns></returns>
        public static IAutomaton CopyInput()
        {
            return new CopyTransducer();
        }

        public static IAutomaton Compose(this IAutomaton left, IAutomaton right)
        {
            return Compose(left, right, new ProbSemiring());
        }
        /// <summary>
        /// compose the two machines together
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        /// <returns></returns>
        public static IAutomaton Compose(this IAutomaton left, IAutomaton right, ISemiring semiring)
        {
            // left's outputs are remapped to right's input alphabet so labels can be compared
            // across the two machines.
            return new SimpleComposeAutomaton(new MapOutputAutomaton(left, right.InputAlphabet), right, semiring);
        }

        public static IAutomaton DeterminzeRecognizer(this IAutomaton input)
        {
            return DeterminzeRecognizer(input, new ProbSemiring());
        }
        /// <summary>
        /// Determinize a transducer
        /// </summary>
        /// <param name="transducer"></param>
        /// <returns></returns>
        public static IAutomaton DeterminzeRecognizer(this IAutomaton input, ISemiring semiring)
        {
            return new UnweightedDeterminizingAutomaton(input, semiring);
        }

        /// <summary>
        /// Take a (determinized) recognizer, and minimize it
        /// </summary>
        /// <param name="recognizer"></param>
        /// <returns></returns>
        public static IAutomaton MinimizeRecognizer(this IAutomaton input)
        {
            return new NonLazyUnweightedMinimizingAutomaton(input);
        }

        /// <summary>
        /// Determinize a string automaton and minimze the resulting recognizer
        /// </summary>
        /// <param name="strAutomaton"></param>
        /// <returns></returns>
        public static IAutomaton DeterminizeMinimzerRecognizer(this IAutomaton input)
        {
            // Determinizing comes first because MinimizeRecognizer takes a determinized
            // recognizer.
            return input.DeterminzeRecognizer().MinimizeRecognizer();
        }

        /// <summary>
        /// Concatenate
        /// </summary>
        /// <param name="prefix"></param>
        /// <param name="suffix"></param>
        /// <returns></returns>
        public static IAutomaton Concatenate(this IAutomaton prefix, IAutomaton suffix)
        {
            // The result uses prefix's alphabets.
            CompositeMachine cm = new CompositeMachine(prefix.InputAlphabet, prefix.OutputAlphabet);
            
            int prefixp = cm.AddMachine(prefix, false);
            cm.SetInitialState(cm.GetStateId(prefixp, prefix.InitialState));

            int suffixp = cm.AddMachine(suffix, true); //final weights may be non-one
            // Epsilon arcs from every final state of prefix into suffix's initial state join the
            // two.
            cm.AddFinalArcs(prefixp, LabelId.Epsilon, LabelId.Epsilon, new Weight(0f), cm.GetStateId(suffixp, suffix.InitialState));
            return cm;
        }

        /// <summary>
        /// Apply Kleene star to current machine
        /// </summary>
        /// <param name="cur"></param>
        /// <returns></returns>
        public static IAutomaton KleeneStar(this IAutomaton cur)
        {
            // The new initial state is final, so the empty string is accepted; final states loop
            // back to the old initial state for repetition.
            CompositeMachine cm = new CompositeMachine(cur.InputAlphabet, cur.OutputAlphabet);

            //new initial state
            StateId sit = cm.AddState(true, new Weight(0f));
            cm.SetInitialState(sit);

            int curp = cm.AddMachine(cur, true); //final weights may be non-one
            StateId msit = cm.GetStateId(curp, cur.InitialState); //current initial state

            //new initial state connects to current initial
            cm.AddArc(sit, LabelId.Epsilon, LabelId.Epsilon, new Weight(0f), msit);

            //all final states also connect to current initial
            cm.AddFinalArcs(curp, LabelId.Epsilon, LabelId.Epsilon, new Weight(0f), msit);

            return cm;
        }

        public static IAutomaton Union(this IAutomaton first, IAutomaton second)
        {
            //If necessary (because other arcs do not match) convert other to our alphabet
            second = new MapInputOutputAutomaton(second, first.InputAlphabet, first.OutputAlphabet);
            
            // The new initial state is not final, so the empty string is accepted only if one of
            // the two machines accepts it.
            CompositeMachine cm = new CompositeMachine(first.InputAlphabet, first.OutputAlphabet);

            //new initial state
            StateId sit = cm.AddState(false, new Weight(0f));
            cm.SetInitialState(sit);

            int firstp = cm.AddMachine(first, true);
            int secondp = cm.AddMachine(second, true);

            //new initial state connects to both current initials
            cm.AddArc(sit, LabelId.Epsilon, LabelId.Epsilon, new Weight(0f), cm.GetStateId(firstp, first.InitialState));
            cm.AddArc(sit, LabelId.Epsilon, LabelId.Epsilon, new Weight(0f), cm.GetStateId(secondp, second.InitialState));


            return cm;
        }

        /// <summary>
        /// Alphabets come from the first machine and the others are added without remapping. An
        /// empty array gives one non-final state with no arcs over fresh alphabets, which accepts
        /// nothing.
        /// </summary>
        public static IAutomaton UnionAll(params IAutomaton[] machines)
        {
            IAutomaton first = machines.FirstOrDefault();
            IAlphabet input = first == null ? new SimpleAlphabet() : first.InputAlphabet;
            IAlphabet output = first == null ? new SimpleAlphabet() : first.OutputAlphabet;

            CompositeMachine cm = new CompositeMachine(input, output);

            //new initial state
            StateId sit = cm.AddState(false, new Weight(0f));
            cm.SetInitialState(sit);

            foreach (IAutomaton a in machines)
            {
                int ap = cm.AddMachine(a, true);
                cm.AddArc(sit, LabelId.Epsilon, LabelId.Epsilon, new Weight(0f), cm.GetStateId(ap, a.InitialState));
            }

            return cm;
        }

        public static IAutomaton Complement(this IAutomaton cur)
        {
            // The complement is taken of the determinized machine.
            return new ComplementMachine(new InputClosureAutomaton(DeterminzeRecognizer(cur)));
        }

        public static IAutomaton GlobalComplement(this IAutomaton s)
        {
            // s already produces markup, now find the string not containing s **anywhere**, but does contain it in a large context. (sigma sigma)* S (sigma sigma)* S' (sigma sigma)*
            IAutomaton dot = KleeneStar(new MapInputOutputAutomaton(new CopyTransducer(), s.InputAlphabet, s.OutputAlphabet));
            IAutomaton withDotBefore = dot.Concatenate(s).KleeneStar();
            IAutomaton withDotBetweenFirstAndSecond = withDotBefore.Concatenate(dot).Concatenate(s);
            IAutomaton containsS = withDotBetweenFirstAndSecond.Concatenate(dot);
            // Complementing "contains s" gives the strings with no occurrence of s.
            IAutomaton doesNotContainS = containsS.Complement();

            // note that from the above it follows that we get a lot of epsilon's if s contains a lot of repeated parts (as small contexts before are already covered)

            return doesNotContainS.DeterminizeMinimzerRecognizer();
        }

        /// <summary>
        /// Take the intersection of two machines
        /// </summary>
        /// <param name="first"></param>
        /// <param name="second"></param>
        /// <returns></returns>
        public static IAutomaton Intersection(this IAutomaton first, IAutomaton second)
        {
            // De Morgan: A and B = not(not A or not B).
            return Complement(Union(Complement(first), Complement(second)));
        }

        /// <summary>
        /// left - right
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        /// <returns></returns>
        public static IAutomaton Difference(this IAutomaton left, IAutomaton right)
        {
            // left minus right = left and not right.
            return Intersection(left, Complement(right));
        }

        /// <summary>
        /// Map the input alphabet to an acceptor
        /// </summary>
        /// <param name="transducer"></param>
        /// <returns></returns>
        public static IAutomaton Domain(this IAutomaton transducer)
        {
            return new DomainFoldingAutomaton(transducer);
        }

        /// <summary>
        /// map the output alphabet to a recognizer
        /// </summary>
        /// <param name="transducer"></param>
        /// <returns></returns>
        public static IAutomaton Range(this IAutomaton transducer)
        {
            return new RangeFoldingAutomaton(transducer);
        }
        #endregion
    }
}
