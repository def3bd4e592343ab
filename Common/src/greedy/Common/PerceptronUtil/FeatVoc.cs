/*
 * Assigns integer codes to Feature token sequences in both directions, through a dictionary from
 * feature to code and a list from code to feature. While unlocked, an unseen feature gets a code
 * on lookup, reusing released codes in the order they were freed before growing the list; while
 * locked it maps to the unknown code. The IVocab members let string callers share these codes by
 * parsing each string into a Feature of symbol ids through one shared NumberVocab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Text;

namespace Common.PerceptronUtil
{
    /// <summary>
    /// Codes of features; as an IVocab a feature's string is its symbol ids written out.
    /// </summary>
    public class FeatVoc : IVocab
    {
        /*
         * Locking
         */
        protected bool bLocked = false;
        public FeatVoc() { }
        /// <summary>
        /// Copies the code maps and lock state; the released-code queue and set start out empty.
        /// </summary>
        public FeatVoc(FeatVoc fvCopy)
        {
            dFeatCodes = new Dictionary<Feature, int>(fvCopy.dFeatCodes);
            lCodeFeats = new List<Feature>(fvCopy.lCodeFeats);
            bLocked = fvCopy.bLocked;
        }
        public void Lock() { bLocked = true; }
        public void Unlock() { bLocked = false; }
        public bool IsLocked { get { return bLocked; } }

        /// <summary>
        /// Counts released slots too, which hold empty features until they are reused.
        /// </summary>
        public int VocabSize { get { return lCodeFeats.Count; } }
        public Feature this[int i] { 
            get 
            {
                // The unknown code, -1 by default, is not a list index, so it is answered with the
                // sentinel feature.
                if (i == iUnk)
                {
                    return fUnk;
                }
                return lCodeFeats[i];
            }
        }
        protected int iUnk = -1;
        protected Feature fUnk = new Feature(-1);
        public int Encode(Feature f)
        {
            // Throws on a locked vocab, whereas the indexer answers the unknown code there.
            if (bLocked) { throw new Exception("Don't encode on a locked vocab, oh no."); }
            return this[f];
        }

        public void Release(int iCode)
        {
            // Repeated and out-of-range releases are ignored, and the set keeps a code from being
            // queued twice. With codes 0 to 2 in use, Release(1) makes the next new feature take 1
            // and the one after it 3.
            if (iCode >= 0 && iCode < lCodeFeats.Count && (!dReleashedHash.ContainsKey(iCode)))
            {
                dFeatCodes.Remove(this[iCode]);
                lCodeFeats[iCode] = new Feature();
                qReleasedCodes.Enqueue(iCode);
                dReleashedHash.Add(iCode, true);
            }
        }
        private Dictionary<Feature, int> dFeatCodes = new Dictionary<Feature, int>();
        private List<Feature> lCodeFeats = new List<Feature>();
        private Queue<int> qReleasedCodes = new Queue<int>();
        private Dictionary<int, bool> dReleashedHash = new Dictionary<int, bool>();

        public int this[Feature f]
        {
            get
            {
                if (bLocked)
                {
                    int iTmp;
                    if (dFeatCodes.TryGetValue(f, out iTmp))
                    {
                        return iTmp;
                    }
                    else
                    {
                        return iUnk;
                    }
                }
                else
                {
                    int iTmp = 0;
                    if (dFeatCodes.TryGetValue(f, out iTmp))
                    {
                        return iTmp;
                    }
                    else if (f == fUnk)
                    {
                        return iUnk;
                    }
                    else
                    {
                        if (qReleasedCodes.Count > 0)
                        {
                            iTmp = qReleasedCodes.Dequeue();
                            dReleashedHash.Remove(iTmp);
                            lCodeFeats[iTmp] = f;
                        }
                        else
                        {
                            iTmp = lCodeFeats.Count;
                            lCodeFeats.Add(f);
                        }
                        dFeatCodes[f] = iTmp;
                        return iTmp;
                    }
                }
            }
            set
            {
                int iTmp;
                // Places a feature at a given code: giving a feature its own code again does
                // nothing, a different code throws, and any gap below the code is filled with
                // nulls.
                if (dFeatCodes.TryGetValue(f, out iTmp))
                {
                    if (iTmp != value) { throw new Exception("Can't remap existing vocab item!"); }
                    else { return; }
                }
                else if (bLocked) { throw new Exception("Vocabulary is locked; cannot add entries."); }

                while (lCodeFeats.Count <= value) { lCodeFeats.Add(null); }
                lCodeFeats[value] = f;
                dFeatCodes[f] = value;
            }
        }

        #region IVocab
        private static readonly NumberVocab s_ids = new NumberVocab();
        int IVocab.Unk { get { return iUnk; } set { iUnk = value; } }
        public int Lookup(string s)
        {
            int i;
            // An unknown string answers the unknown code and adds no entry, locked or not.
            return dFeatCodes.TryGetValue(new Feature(s, s_ids), out i) ? i : iUnk;
        }
        public bool IsInVocab(string s) { return dFeatCodes.ContainsKey(new Feature(s, s_ids)); }
        int IVocab.Encode(string s) { return bLocked ? Lookup(s) : this[new Feature(s, s_ids)]; }
        bool IVocab.Locked { get { return bLocked; } }
        /// <summary>
        /// The lock state and the unknown code stay as they are.
        /// </summary>
        public void Clear()
        {
            dFeatCodes.Clear();
            lCodeFeats.Clear();
            qReleasedCodes.Clear();
            dReleashedHash.Clear();
        }
        string IVocab.this[int i] { get { return this[i].PrettyPrint(s_ids); } }
        int IVocab.this[string s] { get { return ((IVocab)this).Encode(s); } }
        #endregion
    }
}
