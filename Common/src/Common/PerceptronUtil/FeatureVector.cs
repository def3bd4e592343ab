/*
 * Holds a sparse vector of integer feature ids to double values in a dictionary, so a feature with
 * no entry reads as zero. Add and Subtract merge by summing, SoftMax merges by MyMath.SoftMax, and
 * Exponentiate replaces every stored value with its exponential in place. The copy constructor
 * gives the new vector its own dictionary, so later changes to either vector do not reach the
 * other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.Text;

namespace Common.PerceptronUtil
{
    public class FeatureVector
    {
        /// <summary>
        /// Only features that have been added have entries; a stored value may still be zero after
        /// additions cancel.
        /// </summary>
        private Dictionary<int, double> m_featVals;

        public FeatureVector()
        {
            m_featVals = new Dictionary<int, double>();
        }

        public FeatureVector(FeatureVector fv)
        {
            m_featVals = new Dictionary<int, double>();
            foreach (KeyValuePair<int, double> entry in fv.m_featVals)
            {
                m_featVals.Add(entry.Key, entry.Value);
            }
        }

        public void Add(int f)
        {
            Add(f, 1.0);
        }
        /// <summary>
        /// A present feature gets val added and an absent one is inserted with val, e.g. Add(3)
        /// twice leaves feature 3 at 2.0.
        /// </summary>
        public void Add(int f, double val)
        {
            double currVal;
            if (m_featVals.TryGetValue(f, out currVal))
            {
                m_featVals[f] = currVal + val;
            }
            else
            {
                m_featVals.Add(f, val);
            }
        }

        /// <summary>
        /// An absent feature stores val as it is; only a present one is combined through
        /// MyMath.SoftMax.
        /// </summary>
        public void SoftMax(int f, double val)
        {
            double currVal;
            if (m_featVals.TryGetValue(f, out currVal))
            {
                m_featVals[f] = Numeric.MyMath.SoftMax(currVal, val);
            }
            else
            {
                m_featVals.Add(f, val);
            }
        }

        public void Exponentiate()
        {
            // The keys are copied out first so the loop does not enumerate the dictionary while
            // writing to it.
            int[] keys = new int[m_featVals.Count];
            m_featVals.Keys.CopyTo(keys, 0);

            foreach (int key in keys)
            {
                double val = m_featVals[key];
                m_featVals[key] = Math.Exp(val);
            }
        }

        public int Count
        {
            get { return m_featVals.Count; }
        }

        public IEnumerable<int> Feats()
        {
            return m_featVals.Keys;
        }

        public void Add(FeatureVector fv)
        {
            foreach (KeyValuePair<int, double> entry in fv.m_featVals)
            {
                Add(entry.Key, entry.Value);
            }
        }

        /// <summary>
        /// Adds the negated values, so a feature present only in fv ends up with a negative entry,
        /// and cancelled features stay stored as zero.
        /// </summary>
        public void Subtract(FeatureVector fv)
        {
            foreach (KeyValuePair<int, double> entry in fv.m_featVals)
            {
                Add(entry.Key, -1.0 * entry.Value);
            }
        }

        /// <summary>
        /// Yields pairs in the dictionary's enumeration order, which is not sorted by feature id.
        /// </summary>
        public IEnumerable<Pair<int, double>> FeatVals()
        {
            foreach (KeyValuePair<int,double> kvp in m_featVals)
            {
                yield return new Pair<int, double>(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Writes one "name : value" line per feature; a failed vocabulary lookup is rethrown with
        /// the feature id in the message and the original exception as its inner exception.
        /// </summary>
        public string PrettyPrint(IVocab m_featVoc)
        {
            StringBuilder ret = new StringBuilder();
            foreach (Pair<int,double> kvp in FeatVals())
            {
                try
                {
                    ret.Append(m_featVoc[kvp.First]);
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Problem with {0}", kvp.First), ex);
                }
                ret.Append(" : ");
                ret.Append(kvp.Second);
                ret.Append(Environment.NewLine);
            }
            return ret.ToString();
        }

        public bool ContainsFeat(int f)
        {
            return m_featVals.ContainsKey(f);
        }

        /// <summary>
        /// An absent feature reads as 0 without an entry being added.
        /// </summary>
        public double FeatVal(int f)
        {
            double val=0.0;
            if (m_featVals.TryGetValue(f, out val))
                return val;
            else
                return 0;
        }
    }
}
