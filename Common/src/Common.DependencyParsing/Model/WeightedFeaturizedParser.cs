using System;
using System.Linq;
using Common.LinearAlgebra;
using Common.Collections;

namespace Common.DependencyParsing
{
    /// <summary>
    /// A wrapper around a feature vector and supporting logic to comput the scores of all the arcs in a matrix and find the max spannnig tree given those scores.
    /// </summary>
    public class WeightedFeaturizedParser
    {
        /// <summary>
        /// Another wrapper around a float which additionlly stores backpointers on inside chart ells. This stores the best arc that can be forumed to construct a chart cell.
        /// </summary>
        private class BacktraceWithScore
        {
            internal double Score;
            /// <summary>
            /// (-1,-1) marks items built by combination rather than from a single arc;
            /// GatherParents skips them.
            /// </summary>
            internal Pair<int,int> Arc = new Pair<int,int>(-1,-1);
            internal BacktraceWithScore Left;
            internal BacktraceWithScore Right;
        }

        /// <summary>
        /// A Viterbi semantic rule that adds scores of expanded parses.
        /// </summary>
        private class BacktraceViterbiSemiring : ISemiring<BacktraceWithScore>
        {
            /// <summary>
            /// Negative infinity loses to any real score in Add. A fresh object is returned on each
            /// access, so chart items never share an instance.
            /// </summary>
            public BacktraceWithScore Zero { get { return new BacktraceWithScore() { Score = double.NegativeInfinity }; } }
            public BacktraceWithScore One { get { return new BacktraceWithScore() { Score = 0.0} ; } }
            /// <summary>
            /// On ties the first argument is kept.
            /// </summary>
            public BacktraceWithScore Add(BacktraceWithScore t1, BacktraceWithScore t2) { return t1.Score >= t2.Score? t1:t2; }
            /// <summary>
            /// Both operands are kept as children so the winning derivation can be walked back from
            /// the final item.
            /// </summary>
            public BacktraceWithScore Mul(BacktraceWithScore t1, BacktraceWithScore t2) { return new BacktraceWithScore() { Score = t1.Score + t2.Score, Left = t1, Right = t2 };  }
        }

        public class SparseFeatMultipler : IFeatureConsumer
        {
            internal double Score;
            internal CompactParamVector Weights;
            /// <summary>
            /// Features with no stored weight add nothing to the score.
            /// </summary>
            public void AddBinaryFeature(int featureId)
            {
                Double weight;
                if (Weights.TryGetValue(featureId, out weight))
                {
                    Score += weight;
                }
            }

            public void AddRealFeature(int featureId, double value)
            {
                Double weight;
                if (Weights.TryGetValue(featureId, out weight))
                {
                    Score += weight * value;
                }
            }
        }
        public class DenseFeatMultipler : IFeatureConsumer
        {
            internal double Score;
            internal double[] Weights;
            public void AddBinaryFeature(int featureId)
            {
                // Unlike the sparse version, every featureId must be a valid index into Weights.
                double weight = Weights[featureId];
                Score += weight;
            }

            public void AddRealFeature(int featureId, double value)
            {
                double weight = Weights[featureId];
                Score += weight * value;
            }
        }

        protected Func<IFeaturizer> m_f;
        protected CompactParamVector m_weights;
        private BacktraceViterbiSemiring m_semiring = new BacktraceViterbiSemiring();
        public WeightedFeaturizedParser(Func<IFeaturizer> f, CompactParamVector weights)
        {
            m_f = f;
            m_weights = weights;
        }

        /// <summary>
        /// Parses the indicated etence using the features in this object, and the weights that have been trained.
        /// </summary>
        public int[] Parse(Sentence s)
        {
            IFeaturizer feats = m_f();
            feats.NewSentence(s);
            int dim = s.Count;
            // Index 0 is the root and words are 1..dim, hence dim+1 in each dimension.
            Matrix<BacktraceWithScore> chart = new Matrix<BacktraceWithScore>(dim+1, dim+1);
            EisnerFirstOrder.MatrixCosts<BacktraceWithScore> costs = new EisnerFirstOrder.MatrixCosts<BacktraceWithScore> () { M = chart, Dim = dim};
            SparseFeatMultipler sfm = new SparseFeatMultipler(){Weights = m_weights};
            
            /// Fill out a chart with scores assuming scoring is based on arcs.
            for (int parent = 0; parent <= dim; ++parent)
            {
                // Starts at 1 because the root can never be a child.
                for (int child = 1; child <= dim; ++child)
                {
                    // The multiplier is reused across arcs, so the score must be reset before each
                    // one.
                    sfm.Score = 0;
                    feats.GetFeatures(parent, child, sfm);
                    chart[parent, child] = new BacktraceWithScore() {Score = sfm.Score, Arc = new Pair<int,int>(parent,child) };
                }
            }
            
            EisnerFirstOrder.Chart<BacktraceWithScore> inside = null;
            BacktraceWithScore best = EisnerFirstOrder.Inside(costs, m_semiring, ref inside);
            int[] parents = new int[dim + 1];
            // The root has no parent.
            parents[0] = -1;
            GatherParents(best, parents);
            return parents;
        }
        /// <summary>
        /// Since we're using Eisner's algorithm, the rest of the infrastructre is set up to handle adding nodes on an arc basis, but really we only need to add them atomicly.
        /// Since we know we don't have to worry about the underlying structure, we can gather the parents out of the stack with a simple recursive traveral.
        /// </summary>
        private void GatherParents(BacktraceWithScore best, int[] parents)
        {
            // Recursion follows Left while the loop follows Right, which keeps recursion depth
            // down along the right spine.
            while (best != null)
            {
                // Arcs from the root are not written; those words keep the 0 the array was created
                // with.
                if (best.Arc.Second != -1 && best.Arc.First!= 0)
                {
                    parents[best.Arc.Second] = best.Arc.First;
                }
                GatherParents(best.Left, parents);
                best = best.Right;
            }
        }
        public int[] MaxPosteriorParse(Sentence s)
        {
            /// To find the maximum posterior probability parse Vable and Park recomend finding the marginal edge probabilites found by the sum product algorithm, and then 
            /// simply constructing the parse that maximizes those probabilities, using eithe the greedy interence algorithm for graphs or Eisner in the first-order case.
            Matrix<Double> posteriors = GetPosteriorMatrix(s, true);
            // Posteriors are converted to probabilities, and Mul adds scores, so the chosen tree
            // maximizes the sum of edge marginals.
            int dim = s.Count;
            Matrix<BacktraceWithScore> chart = new Matrix<BacktraceWithScore>(dim+1, dim+1);
            EisnerFirstOrder.MatrixCosts<BacktraceWithScore> costs = new EisnerFirstOrder.MatrixCosts<BacktraceWithScore> () { M = chart, Dim = dim};

            for (int parent = 0; parent <= dim; ++parent)
            {
                for (int child = 1; child <= dim; ++child)
                {
                    chart[parent, child] = new BacktraceWithScore() { Score = posteriors[parent, child], Arc = new Pair<int, int>(parent, child) };
                }
            }
            
            EisnerFirstOrder.Chart<BacktraceWithScore> inside = null;
            BacktraceWithScore best = EisnerFirstOrder.Inside(costs, m_semiring, ref inside);
            
            int[] parents = new int[dim + 1];
            parents[0] = -1;
            GatherParents(best, parents);
            return parents;
        }

        /// <summary>
        /// Gets a matrix of the posterior probabilites for all the edges.
        /// </summary>
        public Matrix<double> GetPosteriorMatrix(Sentence s, bool convertLogprobsToProbs)
        {
            IFeaturizer feats = m_f();
            feats.NewSentence(s);
            int dim = s.Count;
	        EisnerFirstOrder.MatrixCosts<double> costs = new EisnerFirstOrder.MatrixCosts<double> () { Dim = dim, M = new Matrix<double>(dim+1,dim+1)};
            SparseFeatMultipler sfm = new SparseFeatMultipler() {  Weights = m_weights };

	        for (int p=0; p<=dim; ++p)
	        {
                // Column 0 is never a real arc; it is zeroed because the loop below starts at 1.
                costs.M[p, 0] = 0; 
		        for (int c=1; c<=dim; ++c)
		        {
			        sfm.Score = 0;
			        feats.GetFeatures(p,c,sfm);
			        costs.M[p, c] = sfm.Score;
		        }
	        }
	
	        IField<Double> logSemiring = new LogSemiring();
	        EisnerFirstOrder.Chart<Double> chart = null;
	        EisnerFirstOrder.Chart<Double> alpha = null;

	        EisnerFirstOrder.Inside(costs,logSemiring,ref chart);
	        // When convertLogprobsToProbs is false these values are returned unchanged.
	        Matrix<Double> posteriors = EisnerFirstOrder.Outside(costs, logSemiring, chart, ref alpha, null);
        	
	        if (convertLogprobsToProbs)
	        {
		        for (int p=0; p<=dim; ++p)
		        {
                    posteriors[p, 0] = 0;
			        for (int c=1; c<=dim; ++c)
			        {
				        // Clamping at 0 before Exp keeps every value at most 1.
				        posteriors[p,c] = Math.Exp(Math.Min(posteriors[p, c],0.0));
			        }
		        }
	        }
            return posteriors;
        }
    }
}
