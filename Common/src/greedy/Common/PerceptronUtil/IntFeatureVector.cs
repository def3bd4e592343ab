/*
 * Sparse vector from Feature keys to values, where adding a feature already present adds to its
 * entry. Subtract adds negated values, and entries that cancel to zero stay in the map.
 */
using System;
using System.Collections.Generic;
using Common.Text;
using Common.Collections;

namespace Common.PerceptronUtil
{
    public class IntFeatureVector
    {
        private Dictionary<Feature, double> m_featVals;

        public IntFeatureVector()
        {
            m_featVals = new Dictionary<Feature, double>();
        }

        /// <summary>
        /// Copies the entries; the Feature keys are the same objects, so appending to one changes
        /// the key in both vectors.
        /// </summary>
        public IntFeatureVector(IntFeatureVector fv)
        {
            this.m_featVals = new Dictionary<Feature, double>();
            foreach (KeyValuePair<Feature, double> pair in fv.m_featVals)
            {
                m_featVals.Add(pair.Key, pair.Value);
            }
        }

        public void Add(Feature f)
        {
            Add(f, 1.0);
        }
        public void Add(Feature f, double val)
        {
            double cnt;
            if (m_featVals.TryGetValue(f, out cnt))
            {
                m_featVals[f] = cnt + val;
            }
            else
            {
                m_featVals.Add(f, val);
            }
        }

        public void Add(IntFeatureVector fv)
        {
            foreach (KeyValuePair<Feature, double> pair in fv.m_featVals)
            {
                Add(pair.Key, pair.Value);
            }
        }

        public void Subtract(IntFeatureVector fv)
        {
            foreach (KeyValuePair<Feature, double> pair in fv.m_featVals)
            {
                Add(pair.Key, -1.0 * pair.Value);
            }
        }

        /// <summary>
        /// Yields a fresh pair per entry, lazily and in dictionary order.
        /// </summary>
        public IEnumerable<Pair<Feature, double>> FeatVals()
        {
            foreach (KeyValuePair<Feature, double> pair in m_featVals)
            {
                yield return new Pair<Feature, double>(pair.Key, pair.Value);
            }
        }

        public double L2Norm()
        {
            double sum = 0.0;
            foreach (double x in this.m_featVals.Values)
            {
                double y = (double)x;
                sum += (y * y);
            }
            return Math.Sqrt(sum);
        }

        /// <summary>
        /// Returns a new vector divided by the L2 norm: values 3 and 4 have norm 5 and become 0.6
        /// and 0.8. An empty vector gives an empty result, and an all-zero one gives NaN entries.
        /// </summary>
        public IntFeatureVector Normalize()
        {
            IntFeatureVector fNorm = new IntFeatureVector();
            double normFactor = this.L2Norm();
            foreach (KeyValuePair<Feature, double> pair in this.m_featVals)
            {
                fNorm.Add(pair.Key, pair.Value / normFactor);
            }
            return fNorm;
        }
    }
}
