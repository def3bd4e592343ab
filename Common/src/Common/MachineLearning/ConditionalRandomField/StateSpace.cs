/*
 * Builds the transition graphs that ForwardBackwards walks: Transition records with a global
 * Index, and two IStateSpace implementations. In one, states are single symbols; in the other,
 * states are symbol arrays and arcs carry a tag. The static factories turn training sequences or a
 * symbol list into a sparse map from each source state to its distinct targets. The private
 * constructors then number the states by first appearance and number the arcs consecutively, so
 * each Index equals its position in AllTransitions, and precompute per-state inbound and outbound
 * arrays. Several methods also write text dumps to files in the working directory.
 */
using System;
using Common.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Common.Numeric;

namespace Common.MachineLearning.ConditionalRandomField
{
    /// <summary>
    /// The transition structure of a Conditional Random Field.
    /// </summary>
    [Serializable]
    public sealed class Transition
    {
        /// <summary>
        /// The globally unique index of the transition.
        /// </summary>
        public int Index { get; internal set; }

        /// <summary>
        /// Reference to the the source state.
        /// </summary>
        public int Source { get; internal set; }

        /// <summary>
        /// The target/sink state.
        /// </summary>
        public int Target { get; internal set; }

        /// <summary>
        /// A uniquely identifying index associated with the target state.
        /// </summary>
        public int Tag { get; internal set; }

        /// <summary>
        /// Initializes a new tranisitons with a source and a target
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        public Transition(int index, int source, int target)
        {
            // Tag is left at 0 here; only the four-argument constructor sets it.
            this.Index = index;
            this.Source = source;
            this.Target = target;
        }

        public Transition(int index, int source, int target, int tag)
        {
            this.Index = index;
            this.Source = source;
            this.Target = target;
            this.Tag = tag;
        }

        /// <summary>
        /// For debugging.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Produces, for example, "2 => 5 [7]" for source 2, target 5, index 7.
            return string.Format("{0} => {1} [{2}]", Source, Target, Index);
        }

        /// <summary>
        /// Equality compares Index, Source and Target but ignores Tag.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is Transition))
            {
                return false;
            }

            Transition other = obj as Transition;
            return other.Index == this.Index &&
                other.Source == this.Source &&
                other.Target == this.Target;
        }

        public override int GetHashCode()
        {
            // Hashing only Index stays consistent with Equals, because equal transitions always
            // share Index.
            return Index.GetHashCode();
        }
    }

    /// <summary>
    /// A state space for a bigram CRF.
    /// </summary>
    [Serializable]
    public class BasicStateSpace<T> : IStateSpace
    {
        //The transitions arcs from each state
        Transition[][] outboundTransitions;
        //The transition arcs TO each state.
        Transition[][] inboundTransitions;

        /// <summary>
        /// References to the source / sink nodes.
        /// </summary>
        public int StartState { get; internal set; }
        /// <summary>
        /// Index of the stop symbol in StateIndexer, set by the constructor from the stopState
        /// argument.
        /// </summary>
        public int StopState { get; internal set; }

        /// <summary>
        /// Maps each symbol to its state index; States holds the same symbols in index order,
        /// because the constructor fills both together.
        /// </summary>
        public Dictionary<T, Int32> StateIndexer { get; internal set; }
        public List<T> States { get; internal set; }

        /// <summary>
        /// Total number of unique states.
        /// </summary>
        public int NumStates { get { return StateIndexer.Count; } }

        /// <summary>
        /// Overwrites StateSpaceDump.txt with every state, the index map, and, for each arc, its
        /// ToString line plus a line of source and target symbols joined by "----&gt;". Symbols are
        /// found by scanning StateIndexer for the matching index, so each arc costs a pass over all
        /// states.
        /// </summary>
        public void DumpStateSpace()
        {
            using (StreamWriter writer = new StreamWriter("StateSpaceDump.txt"))
            {
                //First write out the states and their indicies
                foreach (T state in this.States)
                {
                    writer.Write(state);
                    writer.WriteLine();
                }
                writer.WriteLine("States and Indicies");
                foreach (KeyValuePair<T,int> stateIndex in StateIndexer)
                {
                    writer.Write(stateIndex.Value + ":");
                    writer.Write(stateIndex.Key);
                    writer.WriteLine();
                }

                //Write out Transitions
                foreach (Transition trans in this.AllTransitions)
                {
                    writer.WriteLine(trans.ToString());
                    var sourceState = StateIndexer.Where(si => si.Value == trans.Source).First();
                    var targetState = StateIndexer.Where(si => si.Value == trans.Target).First();

                    StringBuilder transitionStateLine = new StringBuilder();
                    transitionStateLine.Append(sourceState.Key);
                    transitionStateLine.Append("---->");
                    transitionStateLine.Append(targetState.Key);
                    writer.WriteLine(transitionStateLine.ToString());
                }
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException if either symbol was never indexed, and returns null when
        /// both states exist but no arc joins them.
        /// </summary>
        public Transition GetTransition(T fromState, T toState)
        {
            int from = StateIndexer[fromState];
            int to = StateIndexer[toState];
            return outboundTransitions[from].FirstOrDefault(t => t.Target == to);
        }

        /// <summary>
        /// Turns the sparse source-to-targets map into indexed states and numbered arcs. startState
        /// and stopState must occur in the map, or the StateIndexer lookups below throw
        /// KeyNotFoundException.
        /// </summary>
        private BasicStateSpace(Dictionary<T, List<T>> sparseTransitions, T startState, T stopState)
        {
            // Prints the number of source keys in the map.
            Console.WriteLine("Total Sparse Transitions: " + sparseTransitions.Count);

            StateIndexer = new Dictionary<T, int>();
            States = new List<T>();

            //Index all the states
            foreach (KeyValuePair<T, List<T>> stateTran in sparseTransitions)
            {
                T src = stateTran.Key;
                List<T> val = stateTran.Value;
                foreach (T vitem in val)
                {
                    // A source is indexed just before its first target, so index order follows the
                    // map's enumeration order.
                    if (!StateIndexer.ContainsKey(src))
                    {
                        StateIndexer[src] = StateIndexer.Count;
                        States.Add(src);
                    }

                    if (!StateIndexer.ContainsKey(vitem))
                    {
                        StateIndexer[vitem] = StateIndexer.Count;
                        States.Add(vitem);
                    }
                }
            }

            this.StartState = StateIndexer[startState];
            this.StopState = StateIndexer[stopState];

            // Temporary per-state lists, indexed by state number, that collect arcs before they
            // are frozen into arrays.
            List<Transition>[] outTrans = new List<Transition>[this.NumStates];
            List<Transition>[] inTrans = new List<Transition>[this.NumStates];
            List<Transition> allTrans = new List<Transition>();
            for (int i = 0; i < this.NumStates; i++)
            {
                outTrans[i] = new List<Transition>();
                inTrans[i] = new List<Transition>();
            }

            //Go through all of the transitions and properly encode them
            int transitionIndex = 0;
            foreach (KeyValuePair<T, List<T>> trans in sparseTransitions)
            {
                T srcKey = trans.Key;
                int srcIndex = StateIndexer[srcKey];
                List<T> targetKeys = trans.Value;
                foreach (T targetKey in targetKeys)
                {
                    int targetIndex = StateIndexer[targetKey];

                    // Arcs are numbered in enumeration order, so arc n sits at position n of
                    // AllTransitions. ForwardBackwards depends on this: ForwardStep indexes
                    // logPotentials by t.Index, while ComputePosteriors indexes it by position in
                    // AllTransitions.
                    Transition tran = new Transition(transitionIndex++, srcIndex, targetIndex);
                    allTrans.Add(tran);
                    outTrans[tran.Source].Add(tran);
                    inTrans[tran.Target].Add(tran);
                }
            }

            //Store all the transition in a single array (stupid)
            this.AllTransitions = allTrans.ToArray();

            //for each state precompute the inbound and outbound transitions
            this.outboundTransitions = new Transition[NumStates][];
            this.inboundTransitions = new Transition[NumStates][];
            for (int i = 0; i < this.NumStates; i++)
            {
                // The inbound and outbound arrays hold the same Transition objects as
                // AllTransitions.
                outboundTransitions[i] = outTrans[i].ToArray();
                inboundTransitions[i] = inTrans[i].ToArray();
            }

            // Every construction rewrites the dump file.
            DumpStateSpace();
        }

        /// <summary>
        /// The stored array itself is returned, so a caller that changes it alters the state space.
        /// </summary>
        public Transition[] GetOutboundTransitions(int state)
        {
            return outboundTransitions[state];
        }

        public Transition[] GetInboundTransitions(int state)
        {
            return inboundTransitions[state];
        }

        public Transition[] AllTransitions { get; internal set; }

       

        /// <summary>
        /// Builds a fully connected bigram space: start goes to every symbol, and each symbol goes
        /// to every symbol and to stop. For symbols {A, B} that gives start-&gt;A, start-&gt;B,
        /// A-&gt;A, A-&gt;B, A-&gt;stop, B-&gt;A, B-&gt;B and B-&gt;stop: eight arcs over four
        /// states.
        /// </summary>
        public static BasicStateSpace<T> MakeBasicStateSpace(IEnumerable<T> states, T start, T stop)
        {
            Dictionary<T, List<T>> stateSpace = new Dictionary<T, List<T>>();
            stateSpace[start] = states.ToList();
            foreach (T item in states)
            {
                stateSpace[item] = states.ToList();
                // Each symbol receives its own list copy, so adding stop here leaves start's list
                // unchanged.
                stateSpace[item].Add(stop);
            }

            return new BasicStateSpace<T>(stateSpace, start, stop);
        }
        
        /// <summary>
        /// Makes a bigram state space from sequences of Hidden (Tag) symbols.
        /// </summary>
        /// <param name="sequences"></param>
        /// <returns></returns>
        public static BasicStateSpace<T> MakeBasicStateSpace(IEnumerable<List<T>> sequences, T start, T stop)
        {
            //Construct the state space by bigram transitions
            Dictionary<T, List<T>> stateSpace = new Dictionary<T, List<T>>();
            // Each sequence must be non-empty, because EnsureStartStop reads its first and last
            // elements; it prepends start and appends stop only when they are missing.
            foreach (List<T> seq in sequences)
            {
                List<T> tseq = Utils.EnsureStartStop<T>(seq, start, stop);

                // Every adjacent pair yields an arc; for [A, B], the padded [start, A, B, stop]
                // gives start->A, A->B and B->stop.
                for (int step = 0; step + 1 < tseq.Count; step++)
                {
                    T curSym = tseq[step];
                    T nextSym = tseq[step + 1];

                    if (!stateSpace.ContainsKey(curSym))
                    {
                        stateSpace[curSym] = new List<T>();
                    }

                    // This check keeps each target once per source, so repeated bigrams across
                    // sequences add nothing.
                    if (!(stateSpace[curSym].Contains(nextSym)))
                    {
                        stateSpace[curSym].Add(nextSym);
                    }
                }
            }
 
            //dump the statespace to file.
            using (StreamWriter writer = new StreamWriter("StateSpace.txt", true))
            {
                foreach (KeyValuePair<T,List<T>> transition in stateSpace)
                {
                    StringBuilder transitionLine = new StringBuilder();
                    transitionLine.Append("[");
                    transitionLine.Append(transition.Key.ToString());
                    transitionLine.Append("]--->");
                    foreach (T targetState in transition.Value)
                    {
                        transitionLine.Append(" [");
                        transitionLine.Append(targetState.ToString() + ",");
                        transitionLine.Append("]");
                    }

                    writer.WriteLine(transitionLine.ToString());
                }
            }


            return new BasicStateSpace<T>(stateSpace, start, stop);
        }
    }

    [Serializable]
    public partial class NgramStateSpace<T> : IStateSpace
    {
        //The transitions arcs from each state
        Transition[][] outboundTransitions;
        //The transition arcs TO each state.
        Transition[][] inboundTransitions;

        /// <summary>
        /// Assigns the array to its index in the states array.
        /// </summary>
        public Dictionary<T[], Int32> StateIndexer { get; internal set; }

        /// <summary>
        /// Must have same indexing as StateIndexer
        /// </summary>
        public List<T[]> States { get; internal set; }

        /// <summary>
        /// Maps each tag symbol to the number stored in Transition.Tag; MakeNgramStateSpace gives
        /// start 0 and numbers the others by first appearance.
        /// </summary>
        public Dictionary<T,Int32> TagIndexer { get; internal set; }

        /// <summary>
        /// Returns null both when either array is not a known state (the caught
        /// KeyNotFoundException) and when no arc connects them; arrays are matched by content
        /// through s_ArrayComp.
        /// </summary>
        public Transition GetTransition(T[] fromState, T[] toState)
        {
            Transition ret = null;
            try
            {
                int from = StateIndexer[fromState];
                int to = StateIndexer[toState];
                 ret = outboundTransitions[from].FirstOrDefault(t => t.Target == to);
            }
            catch (KeyNotFoundException)
            {

            }
            return ret;
        }

        /// <summary>
        /// Looks up by state index directly and returns null when from has no arc to to.
        /// </summary>
        public Transition GetTransition(int from, int to)
        {
            Transition ret = null;
            try
            {
               
                ret = outboundTransitions[from].FirstOrDefault(t => t.Target == to);
            }
            catch (KeyNotFoundException)
            {

            }
            return ret;
        }

        /// <summary>
        /// Finds the outbound arc whose Tag equals tag's index. First throws
        /// InvalidOperationException when no arc matches, and an unknown tag throws
        /// KeyNotFoundException from TagIndexer once an arc is tested.
        /// </summary>
        public Transition GetTransition(int fromStateIndex, T tag)
        {
            Transition[] outBounds = this.outboundTransitions[fromStateIndex];
            Transition ret = outBounds.First(t => t.Tag == this.TagIndexer[tag]);
            return ret;
        }


        /// <summary>
        /// The history length used to build the states; the constructor overwrites this default.
        /// </summary>
        public int Order = 1;

        /// <summary>
        /// Uses the same indexing scheme as BasicStateSpace, except that every source is indexed
        /// even when it has no targets. Each arc also records the tag index of the last symbol of
        /// its target state.
        /// </summary>
        private NgramStateSpace(Dictionary<T[], List<T[]>> sparseTransitions, T[] startState, T[] stopState,
            Dictionary<T,Int32> tagIndexer, int ngramOrder)
        {
            this.TagIndexer = tagIndexer;
            this.Order = ngramOrder;

            // The comparer supplies hashing and equality for the array keys instead of reference
            // identity, so separately built arrays with the same symbols map to one state.
            StateIndexer = new Dictionary<T[], int>(s_ArrayComp);
            States = new List<T[]>();

            //Index all the states
            foreach (KeyValuePair<T[], List<T[]>> stateTran in sparseTransitions)
            {
                T[] src = stateTran.Key;
                if (!StateIndexer.ContainsKey(src))
                {
                    StateIndexer[src] = StateIndexer.Count;
                    States.Add(src);
                }

                List<T[]> val = stateTran.Value;
                foreach (T[] vitem in val)
                {
                    if (!StateIndexer.ContainsKey(vitem))
                    {
                        StateIndexer[vitem] = StateIndexer.Count;
                        States.Add(vitem);
                    }
                }
            }

            this.StartState = StateIndexer[startState];
            this.StopState = StateIndexer[stopState];

            List<Transition>[] outTrans = new List<Transition>[this.NumStates];
            List<Transition>[] inTrans = new List<Transition>[this.NumStates];
            List<Transition> allTrans = new List<Transition>();
            for (int i = 0; i < this.NumStates; i++)
            {
                outTrans[i] = new List<Transition>();
                inTrans[i] = new List<Transition>();
            }

            //Go through all of the transitions and properly encode them
            int transitionIndex = 0;
            foreach (KeyValuePair<T[], List<T[]>> trans in sparseTransitions)
            {
                T[] srcKey = trans.Key;
                int srcIndex = StateIndexer[srcKey];
                List<T[]> targetKeys = trans.Value;
                foreach (T[] targetKey in targetKeys)
                {
                    int targetIndex = StateIndexer[targetKey];
                    // The arc's tag is the newest symbol of the target history: target [A, B]
                    // takes the tag of B, and [stop] takes the tag of stop. That symbol must
                    // already be in TagIndexer.
                    T targetTag = targetKey[targetKey.Length - 1];

                    Transition tran = new Transition(transitionIndex++, srcIndex, targetIndex,this.TagIndexer[targetTag]);
                    allTrans.Add(tran);
                    outTrans[tran.Source].Add(tran);
                    inTrans[tran.Target].Add(tran);
                }
            }

            //Store all the transition in a single array (stupid)
            this.AllTransitions = allTrans.ToArray();

            //for each state precompute the inbound and outbound transitions
            this.outboundTransitions = new Transition[NumStates][];
            this.inboundTransitions = new Transition[NumStates][];
            for (int i = 0; i < this.NumStates; i++)
            {
                outboundTransitions[i] = outTrans[i].ToArray();
                inboundTransitions[i] = inTrans[i].ToArray();
            }
        }

        [Serializable]
        private partial class ArrayComparer<P> : IEqualityComparer<P[]>
        {
            /// <summary>
            /// Combines element hashes as hash = hash * 38 + element hash; for elements hashing to
            /// 1 then 2, this gives 1, then 1 * 38 + 2 = 40. A null element throws
            /// NullReferenceException, and in an unchecked context int overflow wraps.
            /// </summary>
            public int GetHashCode(P[] obj)
            {
                int hash = 0;
                for (int i = 0; i < obj.Length; ++i)
                {
                    hash += hash * 37 + obj[i].GetHashCode();
                }

                return hash;
            }
        }

        /// <summary>
        /// Shared comparer used by StateIndexer in the constructor and by the sparse map in
        /// MakeNgramStateSpace.
        /// </summary>
        private static ArrayComparer<T> s_ArrayComp = new ArrayComparer<T>();

        /// <summary>
        /// The initial state.
        /// </summary>
        public int StartState { get; internal set; }

        public int StopState { get; internal set; }

        /// <summary>
        /// The number of unique states.
        /// </summary>
        public int NumStates { get { return StateIndexer.Count; } }

        public Transition[] GetOutboundTransitions(int state)
        {
            return outboundTransitions[state];
        }

        public Transition[] GetInboundTransitions(int state)
        {
            return inboundTransitions[state];
        }

        public Transition[] AllTransitions { get; internal set; }

        /// <summary>
        /// Builds n-gram states from tag sequences. With ngramOrder 2 and sequence [A, B], padding
        /// gives [start, start, A, B, stop]. Step 2 adds [start]-&gt;[start, A], step 3 adds
        /// [start, A]-&gt;[A, B], and step 4 adds [A, B]-&gt;[stop]. The start state is therefore
        /// the one-element [start] and the stop state is [stop], while inner states hold ngramOrder
        /// symbols.
        /// </summary>
        public static NgramStateSpace<T> MakeNgramStateSpace(IEnumerable<List<T>> sequences, T start, T stop, int ngramOrder)
        {
            int uniqueTagIndex = 0;
            Dictionary<T, Int32> tagIndexer = new Dictionary<T, int>();
            Dictionary<T[], List<T[]>> stateSpace = new Dictionary<T[], List<T[]>>(s_ArrayComp);

            T[]  startStates=null;
            T[] stopStates = null;

            //Create the tag indexer
            tagIndexer[start] = uniqueTagIndex++;

            // At least one sequence is required; otherwise startStates and stopStates stay null,
            // and the constructor's dictionary lookup throws ArgumentNullException.
            foreach (List<T> seq in sequences)
            {
                // This overload pads ngramOrder start symbols, drops any start symbols already in
                // the sequence, and appends stop when the last element is not stop.
                List<T> tseq = Utils.EnsureStartStop<T>(seq, start, stop,ngramOrder);
                
                //Extract the ranges from the sequence
                for (int step = ngramOrder; step < tseq.Count; step++)
                {
                    int existingTagIndex;
                    // Every symbol from position ngramOrder on, stop included, receives a tag
                    // index on first sight.
                    if (!tagIndexer.TryGetValue(tseq[step], out existingTagIndex))
                    {
                        tagIndexer[tseq[step]]= uniqueTagIndex++;
                    }

                    //Extract the from and to range
                    T[] fromSeq, toSeq;
                    // The first step uses the single-symbol [start] as its source, so all
                    // sequences share one start state instead of a padded history.
                    if (step == ngramOrder)
                    {
                        fromSeq = new T[] { start };
                        startStates = fromSeq;
                    }
                    else
                    {
                        fromSeq = tseq.Where((item,index) => index  < step && !(index < step-ngramOrder)).ToArray();
                        List<T> rangeList = new List<T>();
                        // The source history is the ngramOrder symbols just before step.
                        for(int i=step-ngramOrder; i < step; i++)
                        {
                            rangeList.Add(tseq[i]);
                        }
                        fromSeq = rangeList.ToArray();
                    }

                    // The last step always targets [stop], collapsing the final history into one
                    // stop state.
                    if (step == tseq.Count-1)
                    {
                        toSeq = new T[] { stop };
                        stopStates = toSeq;
                    }
                    else
                    {
                        toSeq = tseq.Where((item, index) => index <= step && index > step-ngramOrder).ToArray();
                        List<T> rangeList = new List<T>();
                        // Otherwise the target history is the ngramOrder symbols ending at step,
                        // which is the source history shifted by one.
                        for (int i = step - ngramOrder + 1; i <= step;i++)
                        {
                            rangeList.Add(tseq[i]);
                        }
                        toSeq = rangeList.ToArray();
                    }
                    //Add the ranges to the state space
                    if (!stateSpace.ContainsKey(fromSeq))
                    {
                        stateSpace[fromSeq] = new List<T[]>();
                    }
                    // Passing s_ArrayComp makes Contains compare targets by content, so each
                    // distinct target is kept once per source.
                    if (!stateSpace[fromSeq].Contains(toSeq,s_ArrayComp))
                    {
                        stateSpace[fromSeq].Add(toSeq);
                    }
                }
            }

            // Prints the number of distinct source histories.
            Console.WriteLine("Total Sparse Transitions: " + stateSpace.Count);

            return new NgramStateSpace<T>(stateSpace, startStates,stopStates,tagIndexer, ngramOrder) ;
        }

        /// <summary>
        /// Overwrites NgramStateSpaceDump.txt with the tag map, each state as "index:(a|b)", and
        /// each arc as its ToString line followed by "(a|b)--tag--&gt; (b|c)". States and tags are
        /// found by scanning the index maps for the matching value.
        /// </summary>
        public void DumpStateSpace()
        {
            using (StreamWriter writer = new StreamWriter("NgramStateSpaceDump.txt"))
            {
                //First write out the states and their indicies
                writer.WriteLine("Tags and Indicies");
                foreach (KeyValuePair<T,int> tag in this.TagIndexer)
                {
                    writer.WriteLine(string.Format("{0}:{1}",tag.Value,tag.Key));
                }
                writer.WriteLine("====================================");

                writer.WriteLine("States and Indicies");
                foreach(KeyValuePair<T[], int> state in StateIndexer)
                {
                    writer.Write(state.Value + ":(");
                    for (int i = 0; i < state.Key.Length; i++)
                    {
                        if (i == state.Key.Length - 1)
                        {
                            writer.Write(state.Key[i] + ")");
                        }
                        else
                        {
                            writer.Write(state.Key[i] + "|");
                        }
                    }
                    writer.WriteLine();
                }
                writer.WriteLine("====================================");

                writer.WriteLine("Transitions");
                foreach (Transition trans in this.AllTransitions)
                {
                    writer.WriteLine(trans.ToString());
                    var sourceState = StateIndexer.Where(si => si.Value == trans.Source).First();
                    var targetState = StateIndexer.Where(si => si.Value == trans.Target).First();
                    var tagVal = TagIndexer.Where(t => t.Value == trans.Tag).First();

                    StringBuilder transitionStateLine = new StringBuilder();
                    transitionStateLine.Append("(");
                    foreach (T src in sourceState.Key)
                    {
                        transitionStateLine.Append(src + "|");
                    }
                    // Drops the trailing "|" left by the loop.
                    transitionStateLine.Remove(transitionStateLine.Length - 1, 1);

                    transitionStateLine.Append(")");
                    transitionStateLine.Append("--" + tagVal.Key + "--> ");

                    transitionStateLine.Append("(");
                    foreach (T trg in targetState.Key)
                    {
                        transitionStateLine.Append(trg + "|");
                    }
                    transitionStateLine.Remove(transitionStateLine.Length - 1, 1);
                    transitionStateLine.Append(")");

                    writer.WriteLine(transitionStateLine.ToString());
                    writer.WriteLine("====================================");
                }
            }
        }




    }
}
