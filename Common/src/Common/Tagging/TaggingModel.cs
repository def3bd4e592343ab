/*
 * Builds a tagger from three parts: a TagDictionary of allowed tags per word, a FeatureExtractor
 * and a trained classifier. A model is either trained from tagged files or read back from a stream
 * in the same order that Save writes the three parts. Tagging works over a beam of Candidate
 * objects, each a linked chain of tag choices leading back to a [PRE] start at position -1, ranked
 * by log probability.
 */
using Common.Collections;
using Common.MachineLearning;
using Common.Optimization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Tagging
{
    public class TaggingModel
    {
        protected TagDictionary m_td;
        protected FeatureExtractor m_fe;
        protected BinaryFeaturePolychotClassifier m_class;
        /// <summary>
        /// Capacity passed to each FixedSizePrioQueue created in Tag.
        /// </summary>
        protected int m_iBeamSize = 5;


        public TaggingModel(string sTrainingFilespec, FeatureExtractor fe, int iCountCutoff, double dPriorVariance)
        {
            // The dictionary uses Train's default cutoffs of 3 occurrences and 100 tag counts;
            // iCountCutoff goes only to the dataset builder.
            m_td = TagDictionary.Train(sTrainingFilespec);
            m_fe = fe;
            BinaryFeatureDataset bfd = DatasetBuilder.CreateDataset(sTrainingFilespec, fe, iCountCutoff);
            LogGaussianPriorWrapper lgpw = new LogGaussianPriorWrapper(bfd, dPriorVariance);
            Optimizer opt = new Optimizer();
            // Optimization starts from a zero weight vector with one entry per dataset dimension.
            double[] rgdWeights = opt.Minimize(lgpw, 1e-3, new double[bfd.Dimension]);
            m_class = bfd.CreateClassifier(rgdWeights);
        }

        /// <summary>
        /// Reads the sections in the order Save writes them; the dictionary insists on
        /// BEGIN_TAGDICT as its first line, so the reader must sit at the start of a saved model.
        /// </summary>
        public TaggingModel(System.IO.TextReader tr)
        {
            m_td = new TagDictionary(tr);

            m_fe = new FeatureExtractor(tr);
            m_class = new BinaryFeaturePolychotClassifier(tr);
        }

        public void Save(System.IO.TextWriter tw)
        {
            m_td.Save(tw);
            m_fe.Save(tw);
            m_class.Save(tw);
        }

        public List<string> Tag(List<string> lsWords)
        {
            return Tag(new TokenSequence(lsWords));
        }
        public List<string> Tag(TokenSequence ts)
        {
            Candidate cInit = new Candidate(-1, "[PRE]");
            FixedSizePrioQueue<Candidate> pqBeam = new FixedSizePrioQueue<Candidate>(m_iBeamSize);
            FixedSizePrioQueue<Candidate> pq = new FixedSizePrioQueue<Candidate>(m_iBeamSize);
            pqBeam.Enqueue(cInit);
            throw new Exception("NYI!");
        }
        protected class Candidate : IComparable<Candidate>
        {
            public string Tag;
            public int Position;
            public Candidate Prefix;
            public double LogProb;
            public Candidate(int iPos, string sTag)
            {
                Tag = sTag;
                Position = iPos;
                Prefix = null;
                LogProb = 0.0;
            }
            /// <summary>
            /// The new candidate inherits its prefix's LogProb unchanged, so the caller must add
            /// the score of the new tag after constructing it.
            /// </summary>
            public Candidate(Candidate cPrefix, string sTag)
            {
                Tag = sTag;
                Position = cPrefix.Position + 1;
                Prefix = cPrefix;
                LogProb = cPrefix.LogProb;
            }

            /// <summary>
            /// Walks the prefix chain backwards and fills the array from its last slot; slots left
            /// over once the chain runs out get [PRE]. For a chain [PRE](-1)-&gt;A(0)-&gt;B(1) and
            /// a length-4 array, the result is [PRE],[PRE],A,B.
            /// </summary>
            public void FillTagArray(string[] rgstrTags)
            {
                int i = rgstrTags.Length - 1;
                Candidate cPre = this;
                while (i >= 0)
                {
                    string sTag;
                    if (cPre != null)
                    {
                        sTag = cPre.Tag;
                        cPre = cPre.Prefix;
                    }
                    else
                        sTag = "[PRE]";
                    rgstrTags[i--] = sTag;
                }
            }

            /// <summary>
            /// The comparison is reversed so that the candidate with the higher LogProb orders
            /// first: this=-1 against other=-3 gives Sign(-2) = -1.
            /// </summary>
            public int CompareTo(Candidate other)
            {
                return Math.Sign(other.LogProb - LogProb);
            }

            /// <summary>
            /// First skips candidates at positions iMaxPos and beyond. It then collects the tags
            /// for positions below iMaxPos down to 0, leaving out the start candidate at -1, and
            /// reverses them into left-to-right order.
            /// </summary>
            public void GatherTags(List<string> ls, int iMaxPos)
            {
                ls.Clear();
                ls.Capacity = iMaxPos;
                Candidate c = this;
                for (; c.Position >= iMaxPos; c = c.Prefix)
                    ;
                for (; c != null && c.Position >= 0; c = c.Prefix)
                    ls.Add(c.Tag);
                ls.Reverse();
            }
        }
    }
}
