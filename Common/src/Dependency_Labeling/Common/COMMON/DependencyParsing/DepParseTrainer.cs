/*
 * Trains first-order dependency parser weights by minimizing a regularized conditional
 * log-likelihood. Train first runs the featurizer over every possible arc of every sentence to
 * build a compact feature map. It then wraps DatasetLikelihood in optional L2 and L1 terms and
 * hands that objective to LBFGS or RProp, starting from all-zero weights. Each evaluation splits
 * sentences across threads. Each thread scores arcs, runs the Eisner inside/outside passes in the
 * log semiring, and adds expected-minus-gold feature counts into one shared gradient array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common.LinearAlgebra;
using Common.Numeric;
using Common.MachineLearning;
using Common.Optimization;
using Common.Utils;
using Timer = Common.Utils.Timer;

namespace Common.DependencyParsing {
    public static class DepParseTrainer {
        public static bool Debug = false;

        public static bool AddL2Norm = true;
        public static double L2NormWeight = 1.0;
        public static bool AddL1Norm = false;
        public static double L1NormWeight = 0.1;

        public static OptimizationAlgorthm Opt = OptimizationAlgorthm.RProp;
        public static double ConvergenceCriterion = 0.001;

        public enum OptimizationAlgorthm { LBFGS, RProp };

        /// <summary>
        /// The dataset is enumerated once here to gather features and again on every objective
        /// evaluation, so it must be re-enumerable. Each tuple's Item2 holds the gold governor of
        /// each word m at index m, for m from 1 to Count.
        /// </summary>
        public static CompactParamVector Train(IEnumerable<Tuple<Sentence, int[], string[]>> dataset, Func<IFeaturizer> ff) {
            using (Timer timer = new Timer("Training parser")) {
                IFeaturizer f = ff();
                CompactRangeMap featureMap;
                using (new Timer("Gathering features")) {
                    featureMap = GetFeatureMap(dataset, f);
                }
            
                featureMap.Complete();
                int dim = featureMap.Count;

                Console.WriteLine("Found {0} feature types", dim);

                DatasetLikelihood f_likelihood = new DatasetLikelihood { m_data = dataset, m_f = f, m_ff = ff, m_featureMap = featureMap };
                IDifferentiableFunction func = f_likelihood;

                // The L1 term wraps whatever is built so far, so with both flags set the objective
                // is likelihood plus Gaussian prior plus L1.
                if (AddL2Norm)
                    func = new LogGaussianPriorWrapper(f_likelihood, L2NormWeight);
                if (AddL1Norm)
                    func = new L1Norm { InnerFunc = func, Weight = L1NormWeight };

                double[] parms; 
                switch (Opt) {
                    case OptimizationAlgorthm.LBFGS:
                        var minimizer = new Optimizer();
                        parms = minimizer.Minimize(func, ConvergenceCriterion, new double[dim]);
                        break;
                    case OptimizationAlgorthm.RProp:
                        var optimizer = new RProp();
                        optimizer.ConvergenceTolerance = ConvergenceCriterion;
                        parms = optimizer.Minimize(func, new double[dim]);
                        break;
                    default:
                        throw new NotImplementedException("No handling for algorithm " + Opt.ToString());
                }


                // Pairs the finished feature map with the optimized weights; the line below
                // reports how many features the vector keeps.
                CompactParamVector ret = new CompactParamVector(featureMap, parms);
                Console.WriteLine("Keeping {0} nonzero of {1} orig feature types", ret.Features, dim);
                return ret;
            }
        }

        /// <summary>
        /// Governors run over 0..Count, where 0 is the root, and dependents over 1..Count. Every
        /// feature that can fire on any candidate arc, not just gold arcs, is therefore registered.
        /// </summary>
        private static CompactRangeMap GetFeatureMap(IEnumerable<Tuple<Sentence, int[], string[]>> dataset, IFeaturizer f) {

            MapConstructor consumer = new MapConstructor();
            foreach (var d in dataset) {
                f.NewSentence(d.Item1);
                for (int i = 0; i <= d.Item1.Count; ++i)
                    for (int j = 1; j <= d.Item1.Count; ++j)
                        f.GetFeatures(i, j, consumer);
            }
            return consumer.Map;
        }

        internal class L1Norm : IDifferentiableFunction {
            public IDifferentiableFunction InnerFunc;
            public double Weight=1;

            /// <summary>
            /// The inner function must run first, because the penalty's gradient is added onto the
            /// values it wrote.
            /// </summary>
            public double ValueAt(double[] input, double[] gradient) {
                double score = InnerFunc.ValueAt(input, gradient);
                for (int i = 0; i < input.Length; ++i) {
                    double w = input[i];
                    score += Math.Abs(w) * Weight;
                    // Math.Sign(0) is 0, so a weight of exactly zero gets no push from the L1
                    // term.
                    gradient[i] += Math.Sign(w) * Weight;
                }
                return score;
            }
        }

        /// <summary>
        /// Only records which feature ids occur; real feature values are ignored.
        /// </summary>
        internal class MapConstructor : IFeatureConsumer {
            public CompactRangeMap Map = new CompactRangeMap(0);

            public void AddBinaryFeature(int featureId) {
                Map.AddElement(featureId);
            }

            public void AddRealFeature(int featureId, double value) {
                Map.AddElement(featureId);
            }
        }
        /// <summary>
        /// Adds Multiplier times each feature's value into Gradient. Several threads share the
        /// array, so updates use compare-and-swap.
        /// </summary>
        internal class GradientUpdateConsumer : IFeatureConsumer {
            internal double Multiplier;
            internal double[] Gradient;

            public void AddBinaryFeature(int featureId) {
                double currentValue, newValue;
                do {
                    currentValue = Gradient[featureId];
                    newValue = currentValue + Multiplier;
                } while (!currentValue.Equals(Interlocked.CompareExchange(ref Gradient[featureId], newValue, currentValue)));
            }

            public void AddRealFeature(int featureId, double value) {
                double currentValue, newValue;
                do {
                    currentValue = Gradient[featureId];
                    newValue = currentValue + Multiplier * value;
                } while (!currentValue.Equals(Interlocked.CompareExchange(ref Gradient[featureId], newValue, currentValue)));
            }
        }

        /// <summary>
        /// The value is the sum over sentences of log partition mass minus the gold tree's arc
        /// scores. The gradient is the sum of expected feature counts minus gold feature counts.
        /// </summary>
        internal class DatasetLikelihood : IDifferentiableFunction {
            internal IFeaturizer m_f;
            internal Func<IFeaturizer> m_ff;
            internal CompactRangeMap m_featureMap;
            internal IEnumerable<Tuple<Sentence, int[], string[]>> m_data;
            LogSemiring m_sr = new LogSemiring();

            /// <summary>
            /// Each thread writes only its own results slot, so the partial sums are added only
            /// after all threads have joined.
            /// </summary>
            public double ValueAt(double[] input, double[] gradient) {
                var threads = new List<Thread>();
                int THREADS = Environment.ProcessorCount;
                double[] results = new double[THREADS];
                for (int i = 0; i < THREADS; ++i) {
                    int rank = i;
                    Thread t = new Thread(() => { results[rank] = ValueAt(input, gradient, rank, THREADS); });
                    threads.Add(t);
                    t.Start();
                }

                double retval = 0;
                for (int i = 0; i < THREADS; ++i) {
                    threads[i].Join();
                    retval += results[i];
                }

                return retval;
            }
            /// <summary>
            /// Handles the sentences assigned to this rank. Inside, outside, cost and posterior
            /// buffers are reused from one sentence to the next.
            /// </summary>
            public double ValueAt(double[] input, double[] gradient, int rank, int total) {
                EisnerFirstOrder.MatrixCosts<double> costs = null;
                EisnerFirstOrder.Chart<double> inside = null, outside = null;
                Matrix<double> posterior = null;

                FeatureCompactor featureCompactor = new FeatureCompactor(m_featureMap);
                // Each thread builds its own featurizer, because NewSentence gives it per-sentence
                // state that threads must not share.
                IFeaturizer f = m_ff != null ? m_ff() : new McDonaldFeatures();

                int lasttime = Environment.TickCount;
                int time;

                double featureTime = 0, totalTime = 0, ret = 0;

                GradientUpdateConsumer gradientConsumer = new GradientUpdateConsumer { Gradient = gradient };
                int i = 0;
                bool debugTime = !Debug;
                foreach (var data in m_data) {
                    ++i;
                    // The counter is 1-based, so with total 4, rank 1 takes sentences 1, 5, 9 and
                    // rank 0 takes 4, 8. With total 1, every sentence is used.
                    if (total > 1 && i % total != rank)
                        continue;

                    time = Environment.TickCount;
                    totalTime += (time - lasttime) / 1000.0;
                    f.NewSentence(data.Item1);
                    int N = data.Item1.Count;

                    costs = GatherCosts(input, N, f, featureCompactor, costs);

                    double mass;
                    posterior = GetPosteriorMatrix(costs, N, out mass, ref inside, ref outside, posterior);

                    lasttime = Environment.TickCount;
                    featureTime += (lasttime - time) / 1000.0;

                    // When Debug is set, debugTime starts false, so each thread prints its first
                    // sentence shorter than 10 words once. It compares the gold score to the
                    // partition mass.
                    if (debugTime == false && N < 10) {
                        debugTime = true;
                        Console.WriteLine(data.Item1.Select(t => t.Word).Aggregate((a, b) => a + " " + b));
                        Console.WriteLine(data.Item2.Select(k => k.ToString()).Aggregate((a, b) => a + " " + b));
                        Console.WriteLine(mass);
                        double s = 0;
                        for (int m = 1; m <= N; ++m)
                            s += costs.M[data.Item2[m], m];
                        Console.WriteLine("{0} = {1}", s, s - mass);
                        Console.WriteLine(costs.M.PrettyPrint());
                        Console.WriteLine(posterior.PrettyPrint());
                    }

                    ret += mass;
                    // GatherCosts pointed the compactor at the dot-product consumer, so it must be
                    // switched back to the gradient consumer before the feature pass below.
                    featureCompactor.InnerConsumer = gradientConsumer;
                    for (int m = 1; m <= N; ++m) {
                        int goldGovernor = data.Item2[m];
                        for (int n = 0; n <= N; ++n) {
                            double prob = posterior[n, m];
                            // For the gold arc, the arc's score leaves the objective and 1 is
                            // taken from its posterior, so its multiplier is posterior minus one.
                            if (n == goldGovernor) {
                                ret -= costs.M[n, m];
                                prob -= 1.0;
                            }

                            gradientConsumer.Multiplier = prob;
                            f.GetFeatures(n, m, featureCompactor);
                        }
                    }

                    if (i % 100 == 0) {
                        Console.Error.Write("Sentence {0} frac in post={1:0.000}    \r", i, featureTime / (featureTime + totalTime));
                        Console.Error.Flush();
                    }
                }

                return ret;
            }

            /// <summary>
            /// Inside returns the total log mass of all trees. The values from Outside are then
            /// turned into probabilities in place.
            /// </summary>
            Matrix<double> GetPosteriorMatrix(EisnerFirstOrder.MatrixCosts<double> costs, int N, out double mass, ref EisnerFirstOrder.Chart<double> inside, ref EisnerFirstOrder.Chart<double> outside, Matrix<double> posterior) {
                mass = EisnerFirstOrder.Inside(costs, m_sr, ref inside);
                posterior = EisnerFirstOrder.Outside(costs, m_sr, inside, ref outside, posterior);

                // Each value is capped at 0 before exponentiating, so every entry ends between 0
                // and 1, even with small rounding above zero.
                for (int i = 0; i <= N; ++i)
                    for (int j = 0; j <= N; ++j)
                        posterior[i, j] = Math.Exp(Math.Min(posterior[i, j], 0));
                return posterior;
            }

            /// <summary>
            /// returns a matrix containing the scores
            /// </summary>
            EisnerFirstOrder.MatrixCosts<double> GatherCosts(double[] input, int N, IFeaturizer f, FeatureCompactor fc, EisnerFirstOrder.MatrixCosts<double> costs) {
                if (costs == null)
                    costs = new EisnerFirstOrder.MatrixCosts<double>();
                costs.Dim = N;
                // The matrix is only reallocated when it is too small, so a large matrix from an
                // earlier sentence keeps its stale cells beyond N.
                if (costs.M == null || N + 1 > costs.M.Rows)
                    costs.M = new Matrix<double>(N + 1, N + 1);

                WeightedFeaturizedParser.DenseFeatMultipler consumer = new WeightedFeaturizedParser.DenseFeatMultipler();
                consumer.Weights = input;
                fc.InnerConsumer = consumer;
                // Column 0 is never written, since the root cannot be a dependent. Each cell [i,
                // j] holds the dot product of weights with the features of arc i to j.
                for (int i = 0; i <= N; ++i) {
                    for (int j = 1; j <= N; ++j) {
                        consumer.Score = 0;
                        f.GetFeatures(i, j, fc);
                        costs.M[i, j] = consumer.Score;
                    }
                }
                return costs;
            }
        }
    }
}
