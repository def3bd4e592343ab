/*
 * Collects SplitProd entries keyed by production ID together with a total mass. Entries with the
 * same ID are merged through SplitProd.Add under a lock, so several threads can add into one
 * instance. Add(SplitProdCounts) folds another collection into this one, adding both its mass and
 * its entries.
 */
using System.Collections.Generic;

using Common.Collections;


namespace Common.Parsing.SplitMerge
{
    public class SplitProdCounts
    {
        private double m_dMass;
        private Dictionary<int, SplitProd> m_counts = new Dictionary<int, SplitProd>();
        private object thisLock = new object();

        public SplitProdCounts(double dMass)
        {
            m_dMass = dMass;
        }

        public void Add(SplitProd sp)
        {
            // Entries are merged by production ID, so two SplitProds for the same production end
            // up as one entry.
            int i = sp.Prod.ProductionID;
            SplitProd spTarget;

            // The lock object intentionally locks a small number of operations in the function.
            lock (thisLock)
            {
                if (m_counts.TryGetValue(i, out spTarget))
                {
                    spTarget.Add(sp);
                }
                else
                {
                    // The first SplitProd for an ID is stored as given, so later merges modify
                    // that same object.
                    m_counts.Add(i, sp);
                }
            }
        }

        public void Add(SplitProdCounts spc)
        {
            lock (thisLock)
            {
                m_dMass += spc.m_dMass;
                foreach (SplitProd sp in spc.m_counts.Values)
                {
                    // This nested Add takes thisLock again on the same thread, which a C# lock
                    // permits.
                    this.Add(sp);
                }
            }
        }

        public IEnumerable<SplitProd> Counts()
        {
            foreach (SplitProd sp in m_counts.Values)
            {
                yield return sp;
            }
        }

        public double Mass
        {
            get { return m_dMass; }
            set { m_dMass = value; }
        }

        public void IncrementMass(double d)
        {
            lock (thisLock)
            {
                m_dMass += d;
            }
        }
    }

}
