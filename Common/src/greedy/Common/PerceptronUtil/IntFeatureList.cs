/*
 * Keeps feature/value pairs in the order added without merging duplicates; Add without a value
 * records 1.0, and FeatVals hands back the live list.
 */
using System.Collections.Generic;
using Common.Text;
using Common.Collections;

namespace Common.PerceptronUtil
{
    public class IntFeatureList
    {
        private List<Pair<Feature, double>> m_featList = new List<Pair<Feature, double>>();
        public IntFeatureList()
        {
        }
        public void Add(Feature f)
        {
            Add(f, 1.0);
        }
        public void Add(Feature f, double val)
        {
            m_featList.Add(new Pair<Feature, double>(f, val));
        }
        public IEnumerable<Pair<Feature, double>> FeatVals()
        {
            return m_featList;
        }
    }
}
