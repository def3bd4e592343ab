/*
 * Sparse vector from feature-name strings to values, which PercepParams uses to build
 * gold-minus-response differences. Adding a name already present adds to its entry, and Subtract
 * adds negated values, so cancelled features stay as entries near zero instead of vanishing.
 */
using System;
using System.Collections.Generic;
using Common.Text;
using Common.Collections;

namespace Common.PerceptronUtil
{
    public class StrFeatureVector
    {
        private Dictionary<string, double> m_featVals;

        public StrFeatureVector()
        {
            m_featVals = new Dictionary<string, double>();
        }

        /// <summary>
        /// The copy is independent of the source, so subtracting from it leaves the gold vector
        /// untouched.
        /// </summary>
        public StrFeatureVector(StrFeatureVector fv)
        {
            this.m_featVals = new Dictionary<string, double>();
            foreach (KeyValuePair<string, double> pair in fv.m_featVals)
            {
                m_featVals.Add(pair.Key, pair.Value);
            }
        }

        public void Add(string f)
        {
            Add(f, 1.0);
        }
        public void Add(string f, double val)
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

        public void Add(StrFeatureVector fv)
        {
            foreach (KeyValuePair<string, double> pair in fv.m_featVals)
            {
                Add(pair.Key, pair.Value);
            }
        }

        public void Subtract(StrFeatureVector fv)
        {
            foreach (KeyValuePair<string, double> pair in fv.m_featVals)
            {
                Add(pair.Key, -1.0 * pair.Value);
            }
        }

        public IEnumerable<Pair<string, double>> FeatVals()
        {
            foreach (KeyValuePair<string, double> pair in m_featVals)
            {
                yield return new Pair<string, double>(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Square root of the sum of squared values; an empty vector gives 0.
        /// </summary>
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
        /// Divides every value by the L2 norm into a new vector, so 3 and 4 become 0.6 and 0.8; an
        /// all-zero vector gives NaN entries.
        /// </summary>
        public StrFeatureVector Normalize()
        {
            StrFeatureVector fNorm = new StrFeatureVector();
            double normFactor = this.L2Norm();
            foreach (KeyValuePair<string, double> pair in this.m_featVals)
            {
                fNorm.Add(pair.Key, pair.Value / normFactor);
            }
            return fNorm;
        }
    }
}
