/*
 * Trains and applies a linear-chain conditional random field over observation sequences labelled
 * with hidden states. Training wraps each sequence with start and stop pairs, builds the state
 * space from the labels, registers predicate features through FeatureManager, then minimizes a
 * regularized negative log-likelihood with RProp via the nested objective, which rebuilds
 * per-sequence log potentials and forward-backward posteriors on each evaluation. Log potentials
 * are indexed [position, transition]: each entry sums the weights of the transition's edge
 * features and, except at the final position, the target state's node features. Tagging pads the
 * input with the start and stop words and decodes by per-position posterior argmax or by Viterbi,
 * returning labels for the inner positions only. Weights, StateSpace and FeatureManager are set by
 * Train and read by every other method, so Train must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.Collections;
using Common.Numeric;
using Common.Optimization;
using Common.Utils;
using Common;


namespace Common.MachineLearning.ConditionalRandomField
{
    [Serializable]
    public class CRF<O,H>
	{
		/// <summary>
		/// Wrapped training sequences held as a deferred query, so each enumeration rebuilds the
		/// wrapped copies from the caller's source, which must stay readable and unchanged through
		/// training; not serialized, so it is gone after deserialization.
		/// </summary>
		[NonSerialized]
		internal IEnumerable<List<Pair<O,H>>> inputDatums;

        public IPredicateExtractor<O> PredicateExtractor { get; internal set; }

        /// <summary>
        /// One weight per feature, indexed by FeatureManager feature index; ValueAt overwrites it
        /// with each point the optimizer probes, and Train finally replaces it with the optimizer's
        /// result.
        /// </summary>
        public double[] Weights { get; internal set; }

        public BasicStateSpace<H> StateSpace { get; internal set; }

        public O StartWord { get; internal set; }

        public O StopWord { get; internal set; }

        public int NumTransitions { get { return StateSpace.AllTransitions.Length; } }

        public double Tolerance { get; set; }
        /// <summary>
        /// Variance of the Gaussian prior: each weight w adds w*w/(2*SigmaSquared) to the objective
        /// and w/SigmaSquared to its gradient entry, so smaller values pull weights harder toward
        /// zero.
        /// </summary>
        public double SigmaSquared { get; set; }
        private FeatureManager FeatureManager { get; set; }

        /// <summary>
        /// Records which node predicates occur with each gold state and which edge predicates with
        /// each gold transition, then freezes the feature index. Needs StateSpace,
        /// PredicateExtractor and the wrapped inputDatums to be set first.
        /// </summary>
        private void SetUpFeatures()
        {
            FeatureManager = new FeatureManager(StateSpace);
            foreach (List<Pair<O,H>> datum in inputDatums)
            {
                List<O> obs = datum.Select(p => p.First).ToList();
                List<H> states = datum.Select(p => p.Second).ToList();
                List<string>[] nodeFeats, edgeFeats;
                PredicateExtractor.ExtractPredicates(obs, out nodeFeats, out edgeFeats);
                // Skips position 0 (start) and the last position (stop), matching FillPotentials
                // and ValueAt, which never score node features there.
                for (int t = 1; t+1 < nodeFeats.Length; t++)
                {
                    // notice we're leaving out the last and first states!
                    int stateIndex = StateSpace.StateIndexer[states[t]];
                    nodeFeats[t].ForEach(p => FeatureManager.ObserveNodeFeature(p, stateIndex));
                }
                // Edges run from t-1 to t for every t from 1, including the step into the stop
                // state, so n positions give n-1 transitions.
                for (int t = 1; t < edgeFeats.Length; t++)
                {
                    // don't leave anything out!
                    int transIndex = StateSpace.GetTransition(states[t-1],states[t]).Index;
                    edgeFeats[t].ForEach(p => FeatureManager.ObserveEdgeFeature(p, transIndex));
                }
            }                        
            FeatureManager.BuildFeatureIndex();
        }

        /// <summary>
        /// Stores the boundary words, wraps each sequence with start and stop pairs, and builds the
        /// state space from the labels.
        /// </summary>
        private void SetupStateSpace(
            IEnumerable<List<Pair<O,H>>> inputDatums, 
            H startState, 
            H stopState,
            O startWord,
            O stopWord)
        {
            StartWord = startWord;
            StopWord = stopWord;
            // Select is deferred, so this lambda runs again on every enumeration of inputDatums,
            // such as each ValueAt call.
            this.inputDatums = inputDatums.Select(seq =>
            {
                List<Pair<O,H>> clone = new List<Pair<O,H>>();
				// The List indexer throws on an empty sequence here, when the query is enumerated
				// rather than when it is built.
				H firstState = seq[0].Second;
				// A boundary pair is added only if missing, so pre-wrapped input is not wrapped
				// twice; e.g. states [A,B] become [start,A,B,stop].
				if (!firstState.Equals(startState))
				{
                	clone.Add(new Pair<O, H>(startWord, startState));
				}
                clone.AddRange(seq);
				H lastState = seq[seq.Count - 1].Second;
				if (!lastState.Equals(stopState))
				{
                	clone.Add(new Pair<O, H>(stopWord, stopState));
				}
                return clone;
			});
			// Built from the unwrapped label sequences, with the start and stop states passed
			// separately.
			IEnumerable<List<H>> stateSeqs = inputDatums.Select(seq => seq.Select(elem => elem.Second).ToList());
			StateSpace = BasicStateSpace<H>.MakeBasicStateSpace(stateSeqs, startState, stopState);
		}

		public CRF ()
		{
			Tolerance = 1e-4;
			SigmaSquared = 1.0;
		}

        /// <summary>
        /// Order matters: the state space must exist before features are counted, and the feature
        /// count before weights are sized.
        /// </summary>
        public void Train(
            IEnumerable<List<Pair<O,H>>> inputDatums,
            IPredicateExtractor<O> predExtractor,
            H startState,
            H stopState,
            O startWord,
            O stopWord)
		{
            PredicateExtractor = predExtractor;
			SetupStateSpace(inputDatums,startState, stopState,startWord, stopWord);
			Logger.WriteLine("Number of states: {0}", StateSpace.NumStates);		
			Logger.WriteLine("Number of transitions: {0}", NumTransitions);		
			SetUpFeatures();
            Logger.WriteLine("Number of features: {0}", FeatureManager.NumFeatures);		
			// Sized before the objective is built because ValueAt copies each probed point into
			// this array in place, which needs matching length.
			Weights = new double[FeatureManager.NumFeatures];
			Logger.WriteLine("Training with sigmaSquared: {0} and tolerance: {1}", SigmaSquared, Tolerance);		
			CRFObjectiveFunction objectiveFunction = new CRFObjectiveFunction(this);
			// Starts from all-zero weights, where every finite potential is zero and every allowed
			// path through a sequence scores the same.
			double[] initialGuess = new double[FeatureManager.NumFeatures];

			RProp optimizer = new RProp();
            Weights = optimizer.Minimize(objectiveFunction, initialGuess);
		}


        /// <summary>
        /// Objective for RProp: the negative conditional log-likelihood of all training sequences
        /// plus an L2 penalty, with the gradient written into the caller's array.
        /// </summary>
        class CRFObjectiveFunction : IDifferentiableFunction
        {
            private CRF<O,H> outer;
            private ForwardBackwards fb;
            public CRFObjectiveFunction(CRF<O,H> crf)
            {
                outer = crf;
                // Shares the model's state space, so forward-backward indexes states and
                // transitions the same way as the potentials.
                fb = new ForwardBackwards { StateSpace = outer.StateSpace };
            }

            /// <summary>
            /// Diagnostic wrapper around ValueAt: after the real evaluation it logs the value,
            /// squared gradient norm and weight range, then probes x + step*grad for steps
            /// shrinking tenfold from -0.01 and from +0.01 until their magnitude reaches about
            /// 1e-10, logging each value and the cosine between the probe's gradient and the
            /// original. It returns the result at input, though outer.Weights is left at the last
            /// probed point.
            /// </summary>
            public double ValueAtOld(double[] input, double[] gradient)
            {                
                double res = ValueAt(input, gradient);

                // now output some checking
                double minInput = double.PositiveInfinity;
                double maxInput = double.NegativeInfinity;
                foreach (double mine in input)
                {
                    double curr = (double)mine;
                    minInput = Math.Min(minInput, curr);
                    maxInput = Math.Max(maxInput, curr);
                }
                Console.WriteLine();
                Console.WriteLine(" ... f(x) = {0}; |grad|^2 = {1}", res, Common.Numeric.MyMath.DotProduct(gradient, gradient));
                Console.WriteLine(" ... [{0},{1}]", minInput, maxInput);
                double test = -0.01;
                // Probes write into clones, so the caller's input and gradient keep the result of
                // the first evaluation.
                double[] buffInputs = (double[])input.Clone();
                double[] buffGradient = (double[])gradient.Clone();
                while (true)
                {
                    MyMath.AffineTransform(input, gradient, test, buffInputs);
                    double opposite = ValueAt(buffInputs, buffGradient);
                    double cosine = Common.Numeric.MyMath.DotProduct(buffGradient,gradient) / 
                        Math.Sqrt(Common.Numeric.MyMath.DotProduct(buffGradient, buffGradient) * 
                                 Common.Numeric.MyMath.DotProduct(gradient, gradient));
                    Logger.WriteLine(" .....  f(x + grad * {0}) = {1}; cos(oldgrad, newgrad) = {2}",
                        test, opposite, cosine);
                    if (test > -1e-10) break;
                    test *= 0.1;
                    
                }
                // now in the other direction
                test = 0.01;
                while (true)
                {
                    MyMath.AffineTransform(input, gradient, test, buffInputs);
                    double good = ValueAt(buffInputs, buffGradient);
                    double cosine = Common.Numeric.MyMath.DotProduct(buffGradient, gradient) / Math.Sqrt(Common.Numeric.MyMath.DotProduct(buffGradient, buffGradient) * Common.Numeric.MyMath.DotProduct(gradient, gradient));
                    Logger.WriteLine(" .....  f(x + grad * {0}) = {1}; cos(oldgrad, newgrad) = {2}",
                        test, good, cosine);
                    if (test < 1e-10) break;
                    test *= 0.1;
                }
                System.Console.WriteLine();
                return res;
            }


			/// <summary>
			/// Weights are copied into outer.Weights first because FillPotentials reads the model's
			/// own array, not the argument.
			/// </summary>
			public double ValueAt(double[] weights, double[] gradient)
			{
                // The gradient accumulates over all sequences, so it must start at zero.
                MyMath.Fill(gradient, 0.0);
                weights.CopyTo(outer.Weights,0);
                double logProb = 0.0;
				bool fFirst = false;
				foreach (List<Pair<O,H>> datum in outer.inputDatums)
				{
                    List<O> obs = datum.Select(e => e.First).ToList();
                    List<H> states = datum.Select(e => e.Second).ToList();
                    List<Predicate>[] nodePreds, edgePreds;
                    outer.GetPredicates(obs, out nodePreds, out edgePreds);
                    // Every entry starts at negative infinity; FillPotentials never writes
                    // position 0, so no transition can end at the start position.
                    double[,] logPots = Utils.MakeMatrix<double>(obs.Count, 
                                                                 outer.StateSpace.AllTransitions.Length, 
                                                                 double.NegativeInfinity);
					outer.FillPotentials(logPots, nodePreds, edgePreds);

                    /* compute counts */
                    double numerLogLike = 0.0;
                    // Scores the gold path as the sum of its transition log potentials and adds
                    // its feature counts (empirical counts) to the gradient.
                    for (int t = 1; t < obs.Count; t++)
                    {
                        Transition trans = outer.StateSpace.GetTransition(states[t - 1], states[t]);
                        numerLogLike += logPots[t, trans.Index];
                        foreach (Predicate pred in nodePreds[t])
                        {
                            int featInd = outer.GetNodeFeatureIndex(trans.Target, pred);
                            // Node features count only at inner positions, since final-position
                            // potentials omit node weights; the -1 check skips state/predicate
                            // pairs with no feature.
                            if (featInd != -1 && t + 1 < obs.Count) gradient[featInd] += 1.0;
                        }
                        foreach (Predicate pred in edgePreds[t])
                        {
                            int featInd = outer.GetEdgeFeatureIndex(trans.Index, pred);
                            // Unlike node lookups there is no -1 check: it relies on SetUpFeatures
                            // having registered every edge predicate of this sequence on its gold
                            // transition.
                            gradient[featInd] += 1.0;
                        }

                    }
                    /* compute expectations */
                    double[,] nodePosteriors = Utils.MakeMatrix<double>(obs.Count, outer.StateSpace.NumStates, 0.0);
                    double[,] edgePosteriors = Utils.MakeMatrix<double>(obs.Count, outer.NumTransitions, 0.0);
                    // Forward-backward returns log Z, the log-sum over all paths, and fills
                    // per-position state and transition posteriors for the expected counts.
                    double logZ = fb.DoSequence(obs.Count, logPots, nodePosteriors, edgePosteriors);
                    DoExpectations(gradient, obs, nodePreds, edgePreds, nodePosteriors, edgePosteriors);
                    if (fFirst)
                    {
                        fFirst = Debug(fFirst, obs, states, nodePosteriors);
                    }                    
                    // this is logProb 
                    double logSeqProb = numerLogLike - logZ;
                    logProb += logSeqProb;
                }
                /* Normalize */
                logProb *= -1;    // get negative log prob
                MyMath.ScaleBy(gradient, -1.0);
				/* regularize */
                foreach (int i in Enumerable.Range(0, weights.Length))
                {
                    double weight = weights[i];
                    // With SigmaSquared 1, a weight of 2 adds 2 to the objective and 2 to its
                    // gradient entry.
                    logProb += (weight * weight) / outer.SigmaSquared / 2.0;
                    gradient[i] += weight / outer.SigmaSquared;
                }
                /* Return stuff */
				return logProb;
			}


            /// <summary>
            /// Print state posteriors
            /// </summary>
            /// <param name="obs"></param>
            /// <param name="nodePosteriors"></param>
            /// <param name="fFirst"></param>
            private bool Debug(bool fFirst, List<O> obs, List<H> states, double[,] nodePosteriors)
			{
				// Prints each position's observation and gold state, then up to five states whose
				// posterior exceeds 0.01 in the order PopBest yields them; it always returns
				// false.
				for (int t = 0; t < obs.Count; t++)
				{
					Console.Write("{0,5} => {1,5} |", obs[t], states[t]);
                    var top5PosteriorState = new FixedSizePrioQueue<Pair<double,H>>(5, new FirstPairComparer<double,H>());
					for (int j = 0; j < outer.StateSpace.NumStates; j++)
					{
                        if (nodePosteriors[t, j] > 0.01) // don't show very small ones
                        {
                            top5PosteriorState.Enqueue(new Pair<double,H>(nodePosteriors[t, j] , outer.StateSpace.States[j]));
                        }
					}
                    while (top5PosteriorState.Count > 0)
					{
                        Pair<double,H> item = top5PosteriorState.PopBest();
						Console.Write(" {0,5}={1:0.00}", item.Second, item.First);
					}
					Console.WriteLine();
				}
				Console.WriteLine("=================");
				fFirst = false;
				return fFirst;
			}



            /// <summary>
            /// collect the expectations from the beliefs for node and edge posteriors
            /// </summary>
            /// <param name="gradient"></param>
            /// <param name="obs"></param>
            /// <param name="nodePreds"></param>
            /// <param name="edgePreds"></param>
            /// <param name="nodePosteriors"></param>
            /// <param name="edgePosteriors"></param>

            private void DoExpectations(double[] gradient, 
                List<O> obs, 
                List<Predicate>[] nodePreds, 
                List<Predicate>[] edgePreds,
                double[,] nodePosteriors, 
                double[,] edgePosteriors)
            {
                // First, the node posteriors
                for (int t = 1; t+1 < obs.Count; t++)
                {
                    // Subtracts model-expected counts: each node feature loses the posterior of
                    // its state at inner positions, the same range the empirical counts use.
                    List<Predicate> curNodePreds = nodePreds[t];
                    for (int j = 0; j < outer.StateSpace.NumStates; j++)
                    {
                        double posterior = nodePosteriors[t, j];
                        // get feature
                        foreach (Predicate pred in curNodePreds)
                        {
                            int featureIndex = outer.GetNodeFeatureIndex(j, pred);
                            if (featureIndex != -1)
                            {
                                gradient[featureIndex] -= posterior;
                            }
                        }
                    }
                }
                // then the edge posteriors
                for (int t = 1; t < obs.Count; t++)
                {
                    // Edge expectations cover every position from 1 and every transition, each
                    // feature losing the posterior of its transition.
                    List<Predicate> curEdgePreds = edgePreds[t];
                    for (int j = 0; j < outer.StateSpace.AllTransitions.Length; j++)
                    {
                        double posterior = edgePosteriors[t, j];
                        // get feature
                        foreach (Predicate pred in curEdgePreds)
                        {
                            int featureIndex = outer.GetEdgeFeatureIndex(j, pred);
                            if (featureIndex != -1)
                            {
                                gradient[featureIndex] -= posterior;
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Fills log potentials for one padded sequence from the current Weights; entries at
        /// position 0 keep whatever the caller initialized.
        /// </summary>
        private void FillPotentials(double[,] logPotentials, List<Predicate>[] nodePreds, List<Predicate>[] edgePreds)
        {

            int numSteps = nodePreds.Length;
            Transition[] allTransitions = StateSpace.AllTransitions;
            int numStates = StateSpace.NumStates;
            int[,] statePredFeatInds = FeatureManager.StatePredicateFeatureIndices;
            int[,] transPredFeatInds = FeatureManager.TransitionPredicateFeatureIndices;
            // Starts at 1 because a potential scores the transition into position t from t-1.
            for (int t = 1; t < numSteps; t++)
            {
                for (int j = 0; j < numStates; j++)
                {
                    /* compute value of sum weights*features at time t for node state label st(x_{t+1}) */
                    double nodeMatch = 0;
                    foreach (Predicate pred in nodePreds[t])
                    {
                        // Feature lookup gives -1 when this state never occurred with the
                        // predicate in training, and that predicate then adds nothing.
                        int featInd = statePredFeatInds[j, pred.Index];
                        if (featInd != -1) nodeMatch += Weights[featInd];
                    }
                    // Each inbound transition of state j gets j's node score, so the node weight
                    // is folded into the transition entry.
                    Transition[] inBoundXitions = StateSpace.GetInboundTransitions(j);
                    foreach (Transition trans in inBoundXitions)
                    {
                        double edgeMatch = 0;
                        // first, take care of an illegal end state:

                        if (t+1 == numSteps && trans.Target != StateSpace.StopState)
                        {
                            // At the final position only transitions into the stop state stay
                            // finite, so every path must end in stop.
                            logPotentials[t, trans.Index] = Double.NegativeInfinity;
                        }
                        else
                        {
                            foreach (Predicate pred in edgePreds[t])
                            {
                                int featInd = transPredFeatInds[trans.Index,pred.Index];
                                if (featInd != -1) edgeMatch += Weights[featInd];
                            }
                            // Node weights are left out at the final position; e.g. node sum 1.2
                            // and edge sum 0.5 give 1.7 inside the sequence but 0.5 on the final
                            // stop transition.
                            logPotentials[t, trans.Index] = ((t + 1 < numSteps) ? nodeMatch : 0.0) + edgeMatch;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rows are positions of the padded sequence and columns are transition indices, with
        /// unreachable entries at negative infinity.
        /// </summary>
        public double[,] GetPotentials(List<O> seq)
        {
            seq = Utils.EnsureStartStop(seq, StartWord, StopWord);
            List<Predicate>[] statePreds, transPreds;
            GetPredicates(seq, out statePreds, out transPreds);
            double[,] potentials = Utils.MakeMatrix(seq.Count, StateSpace.AllTransitions.Length, Double.NegativeInfinity);
            FillPotentials(potentials, statePreds,transPreds);
            return potentials;
        }

        /// <summary>
        /// Decodes each position independently by its highest posterior state, so the sequence as a
        /// whole may use transitions Viterbi would never pick.
        /// </summary>
        public List<H> MaxPositionTag(List<O> seq)
        {
            seq = Utils.EnsureStartStop(seq, StartWord, StopWord);
            double[,] pots = GetPotentials(seq);
            ForwardBackwards fb = new ForwardBackwards { StateSpace = this.StateSpace };
            double[,] stateSums = new double[seq.Count, StateSpace.NumStates];
            double[,] transSums = new double[seq.Count, NumTransitions];
            fb.DoSequence(seq.Count, pots, stateSums, transSums);
            List<H> res = new List<H>();
            // Skips the start and stop positions, so the result has two fewer items than the
            // padded sequence.
            for (int curPos = 1; curPos+1 < seq.Count; curPos++)
            {
                // bestProb starts at 0, so only a state with positive posterior can win.
                int bestState = -1; double bestProb = 0.0;
                for (int state = 0; state < StateSpace.NumStates; state++)
                {
                    if (stateSums[curPos, state] > bestProb)
                    {
                        bestProb = stateSums[curPos, state];
                        bestState = state;
                    }
                }
                H best = StateSpace.States[bestState];
                res.Add(best);
            }
            return res;
        }

        /// <summary>
        /// Finds the highest-scoring state path through the potentials and returns its inner
        /// states.
        /// </summary>
        public List<H> ViterbiTag(List<O> seq)
        {
            seq = Utils.EnsureStartStop(seq, StartWord, StopWord);
            double[,] pots = GetPotentials(seq);
            double[,] delta = new double[seq.Count, StateSpace.NumStates];
            int[,] psi = new int[seq.Count, StateSpace.NumStates];
            for (int t = 0; t < seq.Count; t++)
            {
                for (int j = 0; j < StateSpace.NumStates; j++)
                {
                    if (t == 0)
                    {
                        // Paths may begin only in the start state at position 0.
                        delta[t, j] = (j == StateSpace.StartState) ? 0.0 : Double.NegativeInfinity;
                    }
                    else
                    {
                        Transition[] inBoundXitions = StateSpace.GetInboundTransitions(j);
                        double vbest = Double.NegativeInfinity;
                        int vbestInd = -1;
                        for (int xi = 0; xi < inBoundXitions.Length; xi++)
                        {
                            Transition trans = inBoundXitions[xi];
                            // Best score of reaching j at t through this transition: best score of
                            // its source at t-1 plus the transition's potential.
                            double val = delta[t - 1, trans.Source] + pots[t, trans.Index];
                            if (val > vbest)
                            {
                                vbest = val;
                                vbestInd = trans.Source;
                            }
                        }
                        delta[t, j] = vbest;
                        psi[t, j] = vbestInd;
                    }
                }
            }
            // backtrace
            List<H> res = new List<H>();
            // Backtracking starts from the stop state at the last position, the only end
            // FillPotentials leaves finite.
            int curNode = StateSpace.StopState;
            // Each step records the predecessor at t-1, so t from n-1 down to 2 yields positions
            // n-2 to 1; e.g. for [start,a,b,stop] it reads the states at 2 then 1 and reverses
            // them.
            for (int t = seq.Count - 1; t > 1; t--)
            {
                int parent = psi[t, curNode];
                res.Add(StateSpace.States[parent]);
                curNode = parent;
            }
            res.Reverse();
            return res;
        }

        /// <summary>
        /// Pads seq, extracts predicate strings per position and maps them to interned Predicate
        /// objects; strings unknown to FeatureManager are dropped, so unseen predicates add nothing
        /// when tagging.
        /// </summary>
        private void GetPredicates(List<O> seq, out List<Predicate>[] nodePreds, out List<Predicate>[] edgePreds)
        {
            seq = Utils.EnsureStartStop(seq, StartWord, StopWord);
            List<string>[] nodeFeats, edgeFeats;
            PredicateExtractor.ExtractPredicates(seq, out nodeFeats, out edgeFeats);

            nodePreds = nodeFeats.Select(np => np.Select(s=>FeatureManager.GetNodePredicate(s)).Where(s=>s!=null).ToList()).ToArray();
            edgePreds = edgeFeats.Select(ep => ep.Select(s => FeatureManager.GetEdgePredicate(s)).Where(s => s != null).ToList()).ToArray();
        }

        /// <summary>
        /// Returns the weight index for a state and node predicate, or -1 if that pair was never
        /// seen in training.
        /// </summary>
        public int GetNodeFeatureIndex(int state, Predicate pred)
        {
            return FeatureManager.StatePredicateFeatureIndices[state, pred.Index];
        }

        /// <summary>
        /// Returns the weight index for a transition and edge predicate, or -1 if that pair was
        /// never seen in training.
        /// </summary>
        public int GetEdgeFeatureIndex(int trans, Predicate pred)
        {
            return FeatureManager.TransitionPredicateFeatureIndices[trans, pred.Index];
        }
    }
}
