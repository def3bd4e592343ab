/*
 * Trains and applies a linear-chain conditional random field of configurable Markov order over
 * sequences of (observation, label) pairs. Train pads each sequence with start and stop pairs,
 * builds an n-gram state space from the label sequences, records node features (a predicate at a
 * state) and edge features (a predicate on a transition) in a FeatureManager, then minimizes the
 * prior-regularized negative log-likelihood with RProp from all-zero weights. The nested objective
 * adds gold-path feature counts to the gradient and subtracts model expectations taken from
 * forward-backward posteriors. ViterbiTag and MaxPositionTag both decode from a log-potential
 * matrix indexed by position and transition, so they rely on Train having set StateSpace,
 * FeatureManager, the extractor and the start and stop words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;
using Common.MachineLearning;
using Common.Optimization;
using Common.Numeric;
using Common.Utils;

namespace Common.MachineLearning.ConditionalRandomField
{
    /// <summary>
    /// Generic over the observation type O and the hidden label type H; the model keeps its learned
    /// state in StateSpace, FeatureManager and Weights.
    /// </summary>
    [Serializable]
    public class CRFN<O,H>
    {
        /// <summary>
        /// Predicate extractor that gets called each time we need to fill the potentials matrix
        /// between a given pair of O_{i-1} and O_{i}
        /// </summary>
        public IPredicateExtractor<O> PredicateExtractor
        {
            get;
            internal set;
        }

        /// <summary>
        /// Parameter vector for CRF
        /// </summary>
        public double[] Weights
        {
            // Indexed by the feature indices handed out by FeatureManager; Train sizes it to
            // NumFeatures before training, the objective overwrites it in place on every
            // evaluation, and Train finally replaces it with the minimizer's result.
            get;
            internal set;
        }


        /// <summary>
        /// Padded training sequences; the value is a deferred LINQ query, so every enumeration
        /// re-pads the caller's data, and it is not kept when the model is serialized.
        /// </summary>
        [NonSerialized]
        internal IEnumerable<List<Pair<O, H>>> inputDatums;
        bool fDebug=false;

        /// <summary>
        /// Markov order; the decoders read a label back from position Order-1 of a state's label
        /// array.
        /// </summary>
        public int Order = 1;

        /// <summary>
        /// State space, and mapping from (order+1)-grams to transitions.
        /// Transition target is order-grams (the last symbol in the (order+1)-gram)
        /// </summary>
        public NgramStateSpace<H> StateSpace
        {
            get;
            internal set;
        }

        /// <summary>
        /// Observation placed at the start of every sequence
        /// </summary>
        public O StartWord
        {
            get;
            internal set;
        }

        /// <summary>
        /// Observation placed at the end of every sequence
        /// </summary>
        public O StopWord
        {
            get;
            internal set;
        }

        /// <summary>
        /// Number of total transitions.  May not be all possible combinations (invalid transitions may be discarded) 
        /// </summary>
        public int NumTransitions
        {
            // Also the column count of every potentials and edge-posterior matrix, so transition
            // indices run from 0 to NumTransitions-1.
            get { return StateSpace.AllTransitions.Length; }
        }

        /// <summary>
        /// Logged at training time; it is not passed to the RProp minimizer here.
        /// </summary>
        public double Tolerance
        { get; set; }

        /// <summary>
        /// Variance of the Gaussian prior: each weight w adds w*w/(2*SigmaSquared) to the objective
        /// and w/SigmaSquared to its gradient, e.g. w=2 with the default 1.0 adds 2 to each.
        /// </summary>
        public double SigmaSquared
        { get; set; }

        public CRFN()
        {
            Tolerance = 1e-4;
            SigmaSquared = 1.0;
        }

        /// <summary>
        /// Chains to the default constructor so Tolerance and SigmaSquared keep their defaults.
        /// </summary>
        public CRFN(int crfOrder) : this()
        {
            Order = crfOrder;
        }

        /// <summary>
        /// Built from the training data by SetUpFeatures; maps predicate strings to Predicate
        /// objects and (state, predicate) and (transition, predicate) pairs to weight indices, with
        /// -1 for pairs it does not hold.
        /// </summary>
        private FeatureManager FeatureManager
        { get; set; }

        /// <summary>
        /// Given the input data, create empirical statistics of which features of the observed variables 
        /// appear at each state, and between two states
        /// </summary>
        private void SetUpFeatures()
        {
            // Needs StateSpace already built, since features are keyed by state and transition
            // indices.
            FeatureManager = new FeatureManager(this.StateSpace);
            List<O> o;
            List<H> h;
            foreach (List<Pair<O, H>> obsSeq in inputDatums)
            {
                // Get the predicates in this datum
                var stateIndices = new List<int>();
                o = obsSeq.Select(p => p.First).ToList();
                h = obsSeq.Select(p => p.Second).ToList();
                // stateIndices ends up with one entry per position of the padded sequence:
                // StartState first, then the state reached by following each interior label from
                // the previous state, then StopState.
                int currState = this.StateSpace.StartState;
                stateIndices.Add(this.StateSpace.StartState);
                // Starts at 1 and stops before the last element because positions 0 and Count-1
                // are the padded start and stop pairs, whose states are fixed.
                for (int i = 1; i < h.Count-1; ++i)
                {
                    int next = this.StateSpace.GetTransition(currState, h[i]).Target;
                    stateIndices.Add(next);
                    currState = next;
                }
                stateIndices.Add(this.StateSpace.StopState);
                

                List<string>[] nodePreds, edgePreds;
                PredicateExtractor.ExtractPredicates(o, out nodePreds, out edgePreds);
                // Node features are counted only at interior positions, never at the padded start
                // or stop position.
                for (int i = 1; i < nodePreds.Length - 1; ++i)
                {
                    foreach (var p in nodePreds[i])
                        FeatureManager.ObserveNodeFeature(p, stateIndices[i]);
                }
                // Edge features run through the last position, so the transition into the stop
                // state also gets features; position i's edge predicates attach to the transition
                // from stateIndices[i-1] to stateIndices[i].
                for (int i = 1; i < edgePreds.Length; ++i)
                {
                    // stateIndices[i-1] is state s_{i-1}.  There is an edge
                    // between stateIndices[i], and stateIndices[i-1] because of predicate p.
                    int transIndex = StateSpace.GetTransition(stateIndices[i-1], stateIndices[i]).Index;
                    foreach (var p in edgePreds[i])
                    {
                        FeatureManager.ObserveEdgeFeature(p, transIndex);
                    }
                }
                
            }

            // Called only after every sequence has been observed, so the index covers the features
            // of the whole training set.
            FeatureManager.BuildFeatureIndex();
        }

        /// <summary>
        /// Build the state space, and remap the input predicates' H labels from
        /// an h label, to a state.  A state is h repeated N times if N is the
        /// Markov order of this CRF.
        /// </summary>
        /// <param name="inputDatums"></param>
        private void SetupStateSpace(IEnumerable<List<Pair<O,H>>> inputDatums, H startState, H stopState, O startWord, O stopWord)
        {
            StartWord = startWord;
            StopWord = stopWord;
            // A start pair is prepended only if the first label is not already startState, and a
            // stop pair appended only if the last label is not stopState; e.g. labels [A, B]
            // become [start, A, B, stop]. Enumerating an empty sequence throws at seq[0].
            this.inputDatums = inputDatums.Select((seq) =>
            {
                // ensure that we have a start and stop word
                List<Pair<O, H>> ret = new List<Pair<O, H>>();
                H first = seq[0].Second;
                if (!first.Equals(startState))
                {
                    ret.Add(new Pair<O,H>(startWord, startState));
                }
                ret.AddRange(seq);

                H last = seq[seq.Count - 1].Second;
                if (!last.Equals(stopState))
                {
                    ret.Add(new Pair<O, H>(stopWord, stopState));
                }

                return ret;
            });

            // Reads the method parameter, i.e. the unpadded label sequences, while the start and
            // stop labels are passed to MakeNgramStateSpace separately.
            IEnumerable<List<H>> possibleOrderNGrams = inputDatums.Select((seq) => { return seq.Select((elem) => { return elem.Second; }).ToList(); });
            this.StateSpace = NgramStateSpace<H>.MakeNgramStateSpace(possibleOrderNGrams, startState, stopState, Order);

            if (fDebug)
            {
                this.StateSpace.DumpStateSpace();
            }
        }

        /// <summary>
        /// Train a CRF
        /// </summary>
        /// <param name="inputDatums"></param>
        /// <param name="predExtractor"></param>
        /// <param name="startState"></param>
        /// <param name="stopState"></param>
        /// <param name="startWord"></param>
        /// <param name="stopWord"></param>
        public void Train(IEnumerable<List<Pair<O,H>>> inputDatums, IPredicateExtractor<O> predExtractor, H startState, H stopState, O startWord, O stopWord)
        {
            // Set first because SetupStateSpace is followed by SetUpFeatures, which calls the
            // extractor.
            this.PredicateExtractor = predExtractor;
            // Change the H labels to state strings, and create other data in the Markov chain
            SetupStateSpace(inputDatums, startState, stopState, startWord, stopWord);
            Logger.WriteLine("Number of states: {0}", StateSpace.NumStates);
            Logger.WriteLine("Number of transitions: {0}", NumTransitions);

            SetUpFeatures();
            Logger.WriteLine("Number of features: {0}", this.FeatureManager.NumFeatures);

            // Allocated before the objective is built because ValueAt copies each trial point into
            // this array with CopyTo, which needs the full length.
            Weights = new double[this.FeatureManager.NumFeatures];

            Logger.WriteLine("Training with sigmaSquared: {0} and tolerance: {1}", SigmaSquared, Tolerance);

            CRFNObjectiveFunction funct = new CRFNObjectiveFunction(this);

            // Optimization starts from all-zero weights, where every allowed transition has log
            // potential 0.
            double[] startWeights = new double[this.FeatureManager.NumFeatures];
            RProp minimizer = new RProp();
            this.Weights = minimizer.Minimize(funct, startWeights);
        }

        /// <summary>
        /// Find the most likely sequence of tags for the given unigram sequence
        /// </summary>
        /// <param name="seq"></param>
        /// <returns></returns>
        public List<H> MaxPositionTag(List<O> seq)
        {
            // Padding gives positions 0 and Count-1 the start and stop words, which the output
            // leaves out.
            seq = Utils.EnsureStartStop(seq, StartWord, StopWord);
            double[,] potentials = GetPotentials(seq);

            ForwardBackwards fb = new ForwardBackwards();
            fb.StateSpace = StateSpace;

            double[,] posteriors = new double[seq.Count, StateSpace.NumStates];
            double[,] edgePosteriors = new double[seq.Count, NumTransitions];

            fb.DoSequence(seq.Count, potentials, posteriors, edgePosteriors);
            List<H> ret = new List<H>();
            // Marginal decoding: each interior position takes its own highest-posterior state
            // independently, so the returned labels need not form a path that Viterbi would allow.
            for (int i = 1; i+1 < seq.Count; ++i)
            {
                int maxState = -1;
                // Starting at 0 means only a state with a strictly positive posterior can be
                // chosen.
                double maxVal = 0;
                for (int j = 0; j < StateSpace.NumStates; ++j)
                {
                    if (posteriors[i, j] > maxVal)
                    {
                        maxVal = posteriors[i, j];
                        maxState = j;
                    }
                }
                // The state index maps back to its label array, and position Order-1 gives the
                // label for this position.
                H tag = StateSpace.States[maxState][Order - 1];
                ret.Add(tag); 
            }
                
            return ret;
        }


        /// <summary>
        /// Supplies to the minimizer the negative conditional log-likelihood of the training data
        /// plus the Gaussian prior, with its gradient.
        /// </summary>
        class CRFNObjectiveFunction : IDifferentiableFunction
        {
            CRFN<O,H> outer;
            ForwardBackwards fb;
            public CRFNObjectiveFunction(CRFN<O, H> crf)
            {
                this.outer = crf;
                // One forward-backward instance is reused for every sequence and every evaluation.
                fb = new ForwardBackwards();
                fb.StateSpace = this.outer.StateSpace; // At some point we will need a forward backwards for each data point, as the sequence lengths will differ (on average)
            }

            /// <summary>
            /// Evaluates ValueAt at input, then probes the objective along the gradient direction
            /// at shrinking step sizes and logs the value and the gradient cosine at each step,
            /// returning the unprobed value.
            /// </summary>
            public double ValueAtOld(double[] input, double[] gradient)
            {
                double ret = ValueAt(input, gradient);
                double minVal = double.PositiveInfinity;
                double maxVal = double.NegativeInfinity;
                foreach(double s in input)
                {
                    double val = s;
                    minVal = Math.Min(minVal, val);
                    maxVal = Math.Max(maxVal, val);
                }
                Console.WriteLine();
                Console.WriteLine(" ... f(x) = {0}; |grad|^2 = {1}", ret, MyMath.DotProduct(gradient, gradient));
                Console.WriteLine(" ... [{0},{1}]", minVal, maxVal);

                // Negative scales step against the gradient: -1e-2, -1e-3, and on down to about
                // -1e-10, each a tenth of the previous one.
                double scale = -1e-2;
                double[] newpt = (double[])input.Clone();
                double[] newgrad = (double[])gradient.Clone();
                while (true)
                {
                    MyMath.AffineTransform(input, gradient, scale, newpt);
                    double newval = ValueAt(newpt, newgrad);
                    // Cosine between the gradient at the probed point and the original gradient.
                    double cs = MyMath.DotProduct(newgrad, gradient) / Math.Sqrt(MyMath.DotProduct(newgrad, newgrad) * MyMath.DotProduct(gradient, gradient));
                    Logger.WriteLine(" .....  f(x + grad * {0}) = {1}; cos(oldgrad, newgrad) = {2}", scale, newval, cs);
                    if (scale > -1e-10) break;
                    scale *= 0.1;
                }
                // Repeats the same tenfold-shrinking probe with positive scales, stepping along
                // the gradient.
                scale = 1e-2;
                while (true)
                {
                    MyMath.AffineTransform(input, gradient, scale, newpt);
                    double newval = ValueAt(newpt, newgrad);
                    double cs = MyMath.DotProduct(newgrad, gradient) / Math.Sqrt(MyMath.DotProduct(newgrad, newgrad) * MyMath.DotProduct(gradient, gradient));
                    Logger.WriteLine(" .....  f(x + grad * {0}) = {1}; cos(oldgrad, newgrad) = {2}", scale, newval, cs);
                    if (scale < 1e-10) break;
                    scale *= 0.1;
                }
                
                Console.WriteLine();
                return ret;
            }

            public double ValueAt(double[] weights, double[] gradient)
            {
                // The gradient is accumulated with += and -= across all sequences, so it has to
                // start at zero.
                MyMath.Fill(gradient, 0.0);
                // FillPotentials reads outer.Weights, so the trial point is copied there before
                // any potentials are built.
                weights.CopyTo(outer.Weights, 0);
                double retVal = 0;
                bool fFirst = false;

                foreach(var train in outer.inputDatums)
                {
                    List<O> obs = train.Select(e => e.First).ToList();
                    List<H> states = train.Select(e => e.Second).ToList();
                    List<H> mappedStates = Utils.EnsureStartStop(states, states[0], states[states.Count-1], outer.Order);
                    List<Predicate>[] nodePreds, edgePreds;
                    outer.GetPredicates(obs, out nodePreds, out edgePreds);
                    // Cells that FillPotentials never writes, such as the whole of row 0, stay at
                    // negative infinity and so count as impossible.
                    double[,] potentials = Utils.MakeMatrix<double>(obs.Count, outer.StateSpace.AllTransitions.Length, double.NegativeInfinity);
                    outer.FillPotentials(potentials, nodePreds, edgePreds);
                    double pathScore = 0;
                    int lastState = -1;
                    int thisState = -1;
                    // Position 0 is the fixed start, so scoring begins at the first transition out
                    // of it.
                    for (int i = 1; i < obs.Count; ++i)
                    {
                        H[] fromStateStr;
                        if(i==1)
                        {
                            fromStateStr = new H[] { mappedStates[0] };
                            // At the first step the source state is the single-label state for the
                            // first (start) label.
                            lastState = outer.StateSpace.StateIndexer[new[] { states[0] }];
                        }
                        else
                            fromStateStr = mappedStates.Where((item,index)=> { return index < i+outer.Order-1 && (index  >= i + outer.Order - 1-outer.Order); }).ToArray();
                        H[] toStateStr;
                        if(i==(obs.Count-1))
                            toStateStr = new H[] { mappedStates[mappedStates.Count-1] };
                        else
                            toStateStr = mappedStates.Where((item,index)=> { return index <=i+outer.Order-1 && index > i + outer.Order - 1-outer.Order; }).ToArray();
                        
                        // Follows the gold label from the previous state to get the gold state
                        // index at position i.
                        thisState = outer.StateSpace.GetTransition(lastState, states[i]).Target;
                        if (outer.StateSpace.StateIndexer[fromStateStr] != lastState || outer.StateSpace.StateIndexer[toStateStr] != thisState)
                        {
                            System.Console.WriteLine("NISMATCHCHCHC");
                            System.Console.ReadLine();
                        }
                        Transition t = outer.StateSpace.GetTransition(lastState, thisState);
                        // pathScore sums the log potentials along the gold path, which is the
                        // unnormalized log score of the labelled sequence.
                        pathScore += potentials[i, t.Index];
                        
                        // Gradient contribution for the node... We will undo later... This is maintained by the forwards backwards, so we don't
                        // have to recompute posteriors (which are are also the feature expectations)
                        // The notion is:
                        //            p'(y) - E_theta[X] 

                        // learned stats
                        if (i + 1 < obs.Count)
                        foreach (var pred in nodePreds[i])
                        {
                            // Empirical count: each node predicate at an interior position adds
                            // one to the feature for the gold target state, the same positions at
                            // which FillPotentials adds node weights.
                            int predIndex = outer.GetNodeFeatureIndex(t.Target, pred);
                            gradient[predIndex] += 1.0;
                        }
                        foreach (var pred in edgePreds[i])
                        {
                            // Edge predicates add one to the feature on the gold transition at
                            // every position, including the final one into the stop state.
                            int predIndex = outer.GetEdgeFeatureIndex(t.Index, pred);
                            gradient[predIndex] += 1.0;
                        }

                        lastState = thisState;
                    }

                    // Run forwards-backwards, and get the gradient of the log-likelihood
                    double[,] nodePosteriors = Utils.MakeMatrix<double>(obs.Count, outer.StateSpace.NumStates, 0.0);
                    double[,] edgePosteriors = Utils.MakeMatrix<double>(obs.Count, outer.NumTransitions, 0.0);
                    // logZ is the log partition function over all paths; DoSequence also fills the
                    // node and edge posteriors used for expectations.
                    double logZ = fb.DoSequence(obs.Count, potentials, nodePosteriors, edgePosteriors);
                    DoExpectations(gradient, obs, nodePreds, edgePreds, nodePosteriors, edgePosteriors);
                    if (fFirst)
                        fFirst = Debug(fFirst, obs, states, nodePosteriors);
                    
                    // Log-likelihood of the gold labels is the gold path score minus the log
                    // normalizer.
                    double seqVal = pathScore - logZ;
                    retVal += seqVal;
                }
                // Negated so the minimizer maximizes likelihood; the gradient is negated to match.
                retVal *= -1;
                MyMath.ScaleBy(gradient, -1.0);

                // Adds the Gaussian prior after negation, so it penalizes large weights in the
                // minimized objective.
                for (int i = 0; i < weights.Length; ++i)
                {
                    double weight = weights[i];
                    retVal += weight * weight / outer.SigmaSquared / 2.0;
                    gradient[i] += weight / outer.SigmaSquared;
                }
                return retVal;
            }

            /// <summary>
            /// Prints for each position the observation, its gold label, and up to five states with
            /// posterior above 0.01 (shown by the last label of the state) in best-first order,
            /// then returns false.
            /// </summary>
            private bool Debug(bool fFirst, List<O> obs, List<H> states, double[,] nodePosteriors)
            {
                for (int i = 0; i < obs.Count; ++i)
                {
                    Console.Write("{0,5} => {1,5} |", obs[i], states[i]);
                    FixedSizePrioQueue<Pair<double, H>> temp = new FixedSizePrioQueue<Pair<double, H>>(5, new FirstPairComparer<double, H>());
                    for (int j = 0; j < outer.StateSpace.NumStates; ++j)
                    {
                        if (nodePosteriors[i, j] > 0.01)
                        {
                            temp.Enqueue(new Pair<double, H>(nodePosteriors[i, j], outer.StateSpace.States[j][outer.StateSpace.States[j].Length - 1]));
                        }
                    }
                    while (temp.Count > 0)
                    {
                        Pair<double, H> curr = temp.PopBest();
                        Console.Write(" {0,5}={1:0.00}", curr.Second, curr.First);
                    }
                    Console.WriteLine();
                }
                Console.WriteLine("=================");
                fFirst = false;
                return fFirst;
            }

            /// <summary>
            /// Given the predicates of the model distribution and the predicates derived from the examples,
            /// take the expectation of the predicates under the current model and subtract that weight off
            /// of the inputted statistics to get the model expectations
            /// Do two expectations to get the probability of an edge in an inputted sequence
            /// 
            /// </summary>
            /// <param name="gradient"></param>
            /// <param name="obs"></param>
            /// <param name="nodePreds"></param>
            /// <param name="edgePreds"></param>
            private void DoExpectations(double[] gradient, List<O> obs, List<Predicate>[] nodePreds, List<Predicate>[] edgePreds, double[,] nodePosteriors, double[,] edgePosteriors)
            {
                // Node expectations cover interior positions only, the same range as the node
                // counts in ValueAt, so each node feature's gradient is observed count minus
                // expected count.
                for (int t = 1; t+1 < obs.Count; ++t)
                {
                    List<Predicate> stateObPreds = nodePreds[t];
                    for (int currState = 0; currState < outer.StateSpace.NumStates; ++currState)
                    {
                        double stateProb = nodePosteriors[t, currState];
                        foreach (Predicate p in stateObPreds)
                        {
                            int featIndex = outer.GetNodeFeatureIndex(currState, p);
                            // -1 marks a (state, predicate) pair with no feature; such pairs are
                            // skipped.
                            if (featIndex != -1)
                            {
                                gradient[featIndex] -= (stateProb);
                            }
                        }
                    }
                }

                // Edge expectations run to the last position, matching the edge counts in ValueAt.
                for (int t = 1; t < obs.Count; ++t)
                {
                    List<Predicate> edgeObPreds = edgePreds[t];
                    for (int transInd = 0; transInd < outer.StateSpace.AllTransitions.Length; ++transInd)
                    {
                        // Get P(state_t = j, state_{t+1}=k) = alpha(j,t)*P( state_t = j-> state_{t+1}=k, w_t)*beta(k,t+1)
                        // This value is stored in the backwards-forwards algorithm's edge posteriors
                        double edgeProb = edgePosteriors[t, transInd];
                        foreach (Predicate p in edgeObPreds)
                        {
                            int featIndex = outer.GetEdgeFeatureIndex(transInd, p);
                            if (featIndex != -1)
                            {
                                // An edge feature's expected count is the posterior probability of
                                // its transition at this position.
                                gradient[featIndex] -= (edgeProb);
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Given the potentials between two nodes (for window size 1, transition_{i-1,i}) between
        /// observable variable nodes O_{i} and O_{i-1} compute the most likely sequence that
        /// would produce an element in the observable space
        /// </summary>
        /// <param name="seq"></param>
        /// <returns></returns>
        public List<H> ViterbiTag(List<O> seq)
        {
            // Both decoders pad the sequence the same way, so potentials row 0 is the start word
            // and the last row is the stop word.
            seq = Utils.EnsureStartStop(seq, StartWord, StopWord);
            double[,] potentials = GetPotentials(seq);
            // Find the max path weight for this sequence
            double[,] deltas = new double[seq.Count, StateSpace.NumStates];
            int[,] psi = new int[seq.Count, StateSpace.NumStates];

            for (int t = 0; t < seq.Count; ++t)
            {
                for (int s = 0; s < StateSpace.NumStates; ++s)
                {
                    if (t == 0)
                    {
                        // Only the start state is reachable at position 0; all others start at
                        // negative infinity.
                        deltas[t, s] = (s == StateSpace.StartState ? 0 : double.NegativeInfinity);
                    }
                    else
                    {
                        // Incoming transitions
                        Transition[] inboundTrans = StateSpace.GetInboundTransitions(s);
                        double maxLogProb = double.NegativeInfinity;
                        int maxSourceState = -1;
                        for (int i = 0; i < inboundTrans.Length; ++i)
                        {
                            Transition inbound = inboundTrans[i];
                            // delta[t,s] is the best log score of any path ending in s at t, taken
                            // over all inbound transitions; if every inbound score is negative
                            // infinity, delta stays negative infinity and psi stays -1.
                            double currProb = deltas[t - 1, inbound.Source] + potentials[t, inbound.Index];
                            if (currProb > maxLogProb)
                            {
                                maxLogProb = currProb;
                                maxSourceState = inbound.Source;
                            }
                        }
                        deltas[t, s] = maxLogProb;
                        psi[t, s] = maxSourceState;
                    }
                }
            }

            List<H> seqPreds = new List<H>();
            // Backtracking starts from StopState, the only state the last position's potentials
            // allow.
            int currState = StateSpace.StopState;
            // Reads psi at positions Count-1 down to 2, giving the states at positions Count-2
            // down to 1; e.g. three words pad to length 5, and i = 4, 3, 2 yield three labels for
            // positions 3, 2, 1.
            for (int i = seq.Count-1; i > 1; --i)
            {
                int nextState = psi[i, currState];
                H[] nextStringRepr = StateSpace.States[nextState];
                seqPreds.Add(nextStringRepr[Order-1]);
                currState = nextState;
            }

            // Labels were collected from the end backwards, so they are reversed into sequence
            // order.
            seqPreds.Reverse();
            return seqPreds;
        }


        /// <summary>
        /// For each position i from 1 on and each transition into state j, writes the log
        /// potential: the sum of the node weights for (j, predicates at i) plus the sum of the edge
        /// weights for (transition, predicates at i). Row 0 is never written and keeps the caller's
        /// fill value.
        /// </summary>
        private void FillPotentials(double[,] logPotentials, List<Predicate>[] nodePreds, List<Predicate>[] edgePreds)
        {
            int numOuterElems = nodePreds.Length;
            Transition[] transitions = StateSpace.AllTransitions;
            int numStates = StateSpace.NumStates;

            int[,] preToStateOtherTrans = FeatureManager.StatePredicateFeatureIndices;
            int[,] edgeObFeats = FeatureManager.TransitionPredicateFeatureIndices;

            for (int i = 1; i < numOuterElems; ++i)
            {
                for (int j = 0; j < numStates; ++j)
                {
                    // These are features that precede a state.  We don't evaluate node predicates at position 0
                    // because we assume our states our labelled, and hence there is no reason to see if any of
                    // the predicates apply to this data element.
                    double total = 0;
                    foreach (Predicate p in nodePreds[i])
                    {
                        // The matrix is indexed by [state, predicate index] and holds -1 where the
                        // pair has no feature.
                        int feat = preToStateOtherTrans[j, p.Index];
                        if (feat != -1)
                        {
                            total += Weights[feat];
                        }
                    }
                    Transition[] inboundTrans = StateSpace.GetInboundTransitions(j);
                    for (int k = 0; k < inboundTrans.Length; ++k)
                    {
                        Transition inbound = inboundTrans[k];
                        double subTotal = 0;
                        // At the last position only transitions into StopState are allowed; all
                        // others are set to negative infinity.
                        if ((i+1) == numOuterElems && inbound.Target != StateSpace.StopState)
                        {
                            logPotentials[i, inbound.Index] = double.NegativeInfinity;
                        }
                        else
                        {
                            foreach (Predicate p in edgePreds[i])
                            {
                                int feat = edgeObFeats[inbound.Index, p.Index];
                                if (feat != -1)
                                {
                                    subTotal += Weights[feat];
                                }
                            }
                            // The node part is left out at the last position, e.g. node total 0.5
                            // and edge subtotal 0.2 give 0.7 at an interior position but 0.2 for
                            // the transition into the stop state.
                            logPotentials[i, inbound.Index] = ((i + 1) < numOuterElems ? total : 0) + subTotal;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Public entry point that pads the sequence and returns a matrix of position by
        /// transition, with negative infinity at every cell FillPotentials leaves unset.
        /// </summary>
        public double[,]  GetPotentials(List<O> seq)
        {
            seq = Utils.EnsureStartStop(seq, StartWord, StopWord);
            List<Predicate>[] nodePreds, edgePreds;
            GetPredicates(seq, out nodePreds, out edgePreds);
            double[,] logPotentials = Utils.MakeMatrix<double>(seq.Count, StateSpace.AllTransitions.Length, double.NegativeInfinity);
            FillPotentials(logPotentials, nodePreds, edgePreds);
            return logPotentials;
        }


        private void GetPredicates(List<O> seq, out List<Predicate>[] nodePreds, out List<Predicate>[] edgePreds)
        {
            seq = Utils.EnsureStartStop(seq, StartWord, StopWord);
            List<string>[] nodes, edges;
            this.PredicateExtractor.ExtractPredicates(seq, out nodes, out edges);
   
            // Predicate strings that FeatureManager returns null for are dropped, so predicates it
            // does not know contribute no weight.
            nodePreds = nodes.Select((np) => { return np.Select((s) => { return FeatureManager.GetNodePredicate(s); }).Where((s)=> { return s != null; }).ToList(); }).ToArray();
            edgePreds = edges.Select((ep) => { return ep.Select((s) => { return FeatureManager.GetEdgePredicate(s); }).Where((s) => { return s != null; }).ToList(); }).ToArray();
        }
        
        public int GetNodeFeatureIndex(int state, Predicate pred)
        {
            // Returns -1 when the state has no feature for this predicate.
            return this.FeatureManager.StatePredicateFeatureIndices[state, pred.Index];
        }

        public int GetEdgeFeatureIndex(int trans, Predicate pred)
        {
            return this.FeatureManager.TransitionPredicateFeatureIndices[trans, pred.Index];
        }
    }
}
