/*
 * Runs the forward-backward algorithm in log space over a chain whose arcs come from an
 * IStateSpace, producing the log partition and per-step node and edge posteriors. DoSequence
 * stores the inputs and the caller's output arrays in fields, then calls ForwardStep, reads the
 * log partition from the alphas, calls BackwardStep and finally ComputePosteriors. Each later step
 * reads arrays the earlier ones filled, so that order is required. logPotentials is indexed by
 * [step, transition Index], and LogAddSlow is the log-sum-exp used to combine arc scores.
 */
using Common.Collections;
using Common.Numeric;
using System;
using System.Linq;

namespace Common.MachineLearning.ConditionalRandomField
{
    [Serializable]
    public class ForwardBackwards
    {
        /// <summary>
        /// These are caller-owned output arrays: DoSequence keeps references to them and
        /// ComputePosteriors writes into them, so the results appear in the arrays passed in.
        /// </summary>
        double[,] nodePosteriors;
        double[,] edgePosteriors;
        /// <summary>
        /// Log of the total score of all paths, taken from alphas at the last step in the stop
        /// state; ComputePosteriors subtracts it to normalise.
        /// </summary>
        double logPartition;
        double[,] logPotentials;
        /// <summary>
        /// Log forward and backward scores indexed [step, state], reallocated on every DoSequence
        /// call.
        /// </summary>
        double[,] alphas, betas;
        int seqLength;
        LogAddTable logAddTable;        

        /// <summary>
        /// The transition system which backwards/forwards will use to compute the sequence posteriors.
        /// </summary>
        public IStateSpace StateSpace { get; set; }

        /// <summary>
        /// The maximum sequence length.
        /// </summary>
        public int MaxSequenceLength { get; set; }

        public ForwardBackwards()
        {
            logAddTable = new LogAddTable();
        }

        /// <summary>
        /// Does the forwards/backwards dance to calculate the posteriors and the partition.
        /// </summary>
        /// <param name="seqLength"></param>
        /// <param name="logPotentials"></param>
        /// <param name="outNodePosteriors"></param>
        /// <param name="outEdgePosteriors"></param>
        /// <returns></returns>
        public double DoSequence(int seqLength, double[,] logPotentials, double[,] outNodePosteriors, double[,] outEdgePosteriors)
        {
            // Preconditions: StateSpace is set and seqLength is at least 1. logPotentials has
            // seqLength rows and a column per transition Index, outNodePosteriors is [seqLength,
            // NumStates], and outEdgePosteriors has at least AllTransitions.Length columns.
            this.logPotentials = logPotentials;
            this.seqLength = seqLength;
            this.nodePosteriors = outNodePosteriors;
            this.edgePosteriors = outEdgePosteriors;

            ForwardStep();
            // Every counted path must be in the stop state at the last step, so the sum over paths
            // is this single alpha cell; if no path reaches it, the value is negative infinity.
            logPartition = alphas[seqLength - 1, StateSpace.StopState];
            BackwardStep();

            ComputePosteriors();

            return logPartition;
        }

        /// <summary>
        /// Log-sum-exp: subtracts logMax from every entry before exponentiating, so a term equal to
        /// logMax becomes exp(0) = 1, then adds logMax back; for {0, 0} the sum is 2 and the result
        /// is log 2, about 0.693.
        /// </summary>
        public static double LogAddSlow(double[] logX)
        {
            double logMax = MyMath.Max(logX);
            int argMax = MyMath.ArgMax(logX);

            double sum = 0.0;
            for (int i = 0; i < logX.Length; i++)
            {
                sum += Math.Exp(logX[i] - logMax);
            }

            // When logMax is negative infinity, each difference is NaN and so is the sum, this
            // test fails, and negative infinity is returned.
            if (sum > 0.0)
            {
                return (logMax + Math.Log(sum));
            }

            return logMax;
        }

        /// <summary>
        ///  The Forwards Quantities.
        /// </summary>
        private void ForwardStep()
        {
            alphas = new double[seqLength, StateSpace.NumStates];

            //I am not sure this is the best way to do forward initialization
            for (int state = 0; state < StateSpace.NumStates; state++)
            {
                // Step 0 is fixed at log 1 for the start state and log 0 elsewhere, so every path
                // starts there and logPotentials row 0 is never read.
                alphas[0, state] = state == StateSpace.StartState ? 0.0 : double.NegativeInfinity;
            }            

            //Take advantage of the structure
            for(int step = 1; step < seqLength; step++)
            {
                for (int state = 0; state < StateSpace.NumStates; state++)
                {
                    // alpha[step, state] is the log-sum, over arcs into state, of alpha at step -
                    // 1 for the arc's source plus the arc's potential at this step.
                    Transition[] inboundTransitions = StateSpace.GetInboundTransitions(state);
                    double[] logProbs = new double[inboundTransitions.Length];

                    for (int j = 0; j < inboundTransitions.Length; j++)
                    {
                        Transition t = inboundTransitions[j];
                        int qprev = t.Source;
                        logProbs[j] = alphas[step - 1, qprev] + logPotentials[step, t.Index];
                    }

                    // A state with no inbound arcs is unreachable and gets log 0.
                    alphas[step, state] = (logProbs.Length > 0) ? LogAddSlow(logProbs) : double.NegativeInfinity;
                }
            }
        }

        /// <summary>
        /// The backward quantities.
        /// </summary>
        private void BackwardStep()
        {
            betas = new double[seqLength, StateSpace.NumStates];

            //I am not sure that this way of initializing the backwards step is the best.
            for (int state = 0; state < StateSpace.NumStates; state++)
            {
                // This mirrors the forward start: only the stop state scores log 1 at the last
                // step, so beta counts only paths that end there.
                betas[seqLength - 1, state] = state == StateSpace.StopState ? 0.0 : double.NegativeInfinity;
            }


            for (int step = seqLength - 2; step >= 0; step--)
            {
                for (int state = 0; state < StateSpace.NumStates; state++)
                {
                    Transition[] outboundTransitions = StateSpace.GetOutboundTransitions(state);
                    double[] logProbs = new double[outboundTransitions.Length];

                    for (int j = 0; j < outboundTransitions.Length; j++)
                    {
                        Transition t = outboundTransitions[j];
                        int qnext = t.Target;
                        // The potential is taken at step + 1, the step the arc enters, which
                        // matches how ForwardStep charges arcs.
                        logProbs[j] = betas[step + 1, qnext] + logPotentials[step + 1, t.Index];
                    }

                    betas[step, state] = (logProbs.Length > 0) ? LogAddSlow(logProbs) : double.NegativeInfinity;
                }
            }
        }

        /// <summary>
        /// Computers the posteriors assuming logParition, alphas, betas and StateSpace.AllTransitions 
        ///   are set
        /// </summary>
        private void ComputePosteriors()
        {
            Transition[] allTransitions = StateSpace.AllTransitions;

            for (int step = 0; step < seqLength; step++)
            {
                // Zeroing is required because node posteriors are accumulated with += below; edge
                // row 0 is left as the caller passed it, since no arc enters step 0.
                for (int i = 0; i < StateSpace.NumStates; i++)
                {
                    nodePosteriors[step, i] = 0.0;
                }

                if (step > 0)
                {
                    for (int i = 0; i < StateSpace.AllTransitions.Length; i++)
                    {
                        edgePosteriors[step, i] = 0.0;
                    }
                }
            }

            //Compute posteriors
            for (int step = 1; step < seqLength; step++)
            {
                for (int i = 0; i < allTransitions.Length; i++)
                {
                    int source = allTransitions[i].Source;
                    int target = allTransitions[i].Target;

                    // Log score of all paths that use arc i into this step: paths reaching its
                    // source at step - 1, plus the arc itself, plus paths from its target to the
                    // end. Subtracting logPartition and exponentiating turns this into a
                    // probability.
                    double state = alphas[step - 1, source] + betas[step, target] + logPotentials[step, i];
                    double posterior = state - logPartition;

                    edgePosteriors[step, i] = Math.Exp(posterior);

                    // The node posterior of a target is the sum of the posteriors of all arcs
                    // entering it at this step.
                    nodePosteriors[step, target] += edgePosteriors[step, i];

                    // The negated comparisons make NaN fail as well and throw; the 1.001 bound
                    // allows rounding error above 1.
                    if (!(edgePosteriors[step, i] >= 0.0) || !(edgePosteriors[step, i] <= 1.001))
                    {
                        throw new Exception("bad posterior!");
                    }

                    if (!(nodePosteriors[step, target] >= 0.0) || !(nodePosteriors[step, target] <= 1.001))
                    {
                        throw new Exception("bad posterior!");
                    }
                }

                double sum = 0.0;
                for (int j = 0; j < StateSpace.NumStates; j++)
                {
                    sum += nodePosteriors[step, j];
                }
                // At each step the chain is in exactly one state, so the node posteriors must sum
                // to 1 within 0.01.
                if (Math.Abs(sum - 1.0) > 0.01)
                {
                    throw new Exception("posteriors do not sum to one.");
                }
            }

            for (int step = 1; step < seqLength - 1; step++)
            {
                for (int i = 0; i < StateSpace.NumStates; i++)
                {
                    double compute = alphas[step, i] + betas[step, i];
                    double posterior = compute - logPartition;
                    double normPosterior = Math.Exp(posterior);

                    double diff = Math.Abs(normPosterior - nodePosteriors[step, i]);
                }
            }

            // Step 0 has no inbound arcs and was zeroed above, so the start state is given all the
            // mass there, matching the forward initialisation.
            nodePosteriors[0, StateSpace.StartState] = 1.0;
        }
    }

}
