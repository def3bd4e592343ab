using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;
using Common.LinearAlgebra;

namespace Common.DependencyParsing
{
    /// <summary>
    /// Best known non-interaction features.
    /// </summary>
    public class McDonaldFeatures : IFeaturizer
    {
        /// <summary>
        /// The digested tokens of the sentence being processed, padded with a start token, a root token and an end token.
        /// </summary>
        protected List<DigestedToken> m_tokens = new List<DigestedToken>();
        /// <summary>
        /// For use when processing a sentence, this holds a temporary list of the pos tags that appear between each pair withing the sentence. Indices correnspond to m_sent.
        /// </summary>
        protected List<XList<int>> m_tagListsByStart = new List<XList<int>>();
        /// <summary>
        /// m_tagCountBetween[i,j] is the number of types tags that appear between those two tokens, not inclusive.
        /// </summary>
        protected Matrix<int> m_tagCountBetween;
        /// <summary>
        /// For use when processing a sentence, this holds a temporary set of all the tags that have appeared in the sentence. 
        /// </summary>
        protected HashSet<int> m_tags = new HashSet<int>();
        /// <summary>
        /// The sentence being processed.
        /// </summary>
        protected Sentence m_sent;
        /// <summary>
        /// Notify the featurizer that a new sentence will be being processed. Performs any necesary preprocessing.
        /// </summary>
        public void NewSentence(Sentence s)
        {
            m_sent = s;
            // Layout: [0] start pad, [1] root, [2..Count+1] the words, [Count+2] end pad. The list
            // only grows, so entries past the end pad are left over from earlier sentences.
            while (m_tokens.Count < m_sent.Count + 3)
            {
                m_tokens.Add(new DigestedToken());
            }
            m_tokens[0].SetToPre();
            m_tokens[1].SetToRoot();
            int i=2;
            foreach (Sentence.Token t in m_sent)
            {
                m_tokens[i++].SetToToken(t);
            }
            m_tokens[i].SetToPost();
            // dim spans indices 0..Count+1, the root and the words. The end pad is never part of a
            // span.
            int dim = s.Count +2;
            // The matrix is reallocated only when too small, so cells beyond dim keep values from
            // earlier, longer sentences.
            if (m_tagCountBetween == null || m_tagCountBetween.Cols < dim)
            {
                m_tagCountBetween = new Matrix<int>(dim, dim);
            }
            while(m_tagListsByStart.Count < dim)
            {
                m_tagListsByStart.Add(new XList<int>());
            }
            HashSet<int> tags = m_tags;
            
            // For each start, startList collects distinct tags in order of first appearance from
            // token start+1 onward. Tags A B A C after start give counts 1, 2, 2, 3 for end =
            // start+2..start+5.
            for (int start = 1; start < dim; ++start)
            {
                XList<int> startList = m_tagListsByStart[start];
                startList.Clear();
                tags.Clear();
                int lastTag = m_tokens[start + 1].PartOfSpeech;
                startList.Add(lastTag);
                tags.Add(lastTag);
                for (int end = start + 2; end < dim; ++end)
                {
                    // The count is taken before token end's tag is added, so it covers tokens
                    // start+1..end-1 only. Cells with end == start+1 are never written.
                    m_tagCountBetween[start, end] = startList.Count;
                    lastTag = m_tokens[end].PartOfSpeech;
                    if (tags.Add(lastTag))
                    {
                        startList.Add(lastTag);
                    }
                }
            }
        }

        /// <summary>
        /// Every feature id depends on these constants. Changing any of them changes all ids.
        /// </summary>
        int FeatureMod = 6079;
        int P1 = 36954241;
        int P2 = 1306531647; 
        int P3 = 1011351809;
        int P4 = 1909446335;
        int P5 = -1772330623;

        /// <summary>
        /// Given a parent and child, gets the features about that arc.
        /// </summary>
        public void GetFeatures(int parent, int child, IFeatureConsumer fc)
        {
            // After the shift, root 0 maps to m_tokens[1] and word i maps to m_tokens[i+1], which
            // matches the padded layout.
            parent++; child++; //efficiency hack offsets by one to aloow for counter ROO as parent == 0 in McDonald's learning algorithms, but parent == -1 in common space.
            int dist = parent - child;
            // Buckets distances: -4..4 are kept as is, 5..10 become 5 and beyond 10 become 10,
            // mirrored for negatives. For example, 7 becomes 5 and 12 becomes 10.
            if (dist > 10)
                dist = 10;
            else if (dist > 5)
                dist = 5;
            if (dist < -10)
                dist = -10;
            else if (dist < -5)
                dist = -5;
            // The start and end pads ensure both neighbours exist even for the first and last
            // word.
            DigestedToken p = m_tokens[parent], pp = m_tokens[parent - 1], pn = m_tokens[parent + 1],
                          c = m_tokens[child], cp = m_tokens[child - 1], cn = m_tokens[child + 1];
            // Stem is the lowercased five-char prefix, so the hashes differ for words longer than
            // five chars or containing uppercase. Stem features are emitted only then.
            bool pIsLong = p.Stem != p.Word;
            bool cIsLong = c.Stem != c.Word;
            int start = Math.Min(parent, child);
            int end = Math.Max(parent, child);
            // Because startList is built in first-appearance order, its first tagCountBetween
            // entries are exactly the distinct tags strictly between start and end.
            int tagCountBetween = m_tagCountBetween[start, end];
            XList<int> tagBetweenOrdered = m_tagListsByStart[start];
            
            // Each feature is emitted twice: first conjoined with the bucketed distance, then with
            // dist 0 as a distance-free copy.
            for (int pass = 0; pass < 2; pass++)
            {
                fc.AddBinaryFeature(GetFeatureId(dist, T.Bias));
                fc.AddBinaryFeature(GetFeatureId(dist, T.ParentWordPOS, p.Word, p.PartOfSpeech));
                fc.AddBinaryFeature(GetFeatureId(dist, T.ParentWord, p.Word));
                fc.AddBinaryFeature(GetFeatureId(dist, T.ParentPOS, p.PartOfSpeech));
                fc.AddBinaryFeature(GetFeatureId(dist, T.ChildWordPOS, c.Word, c.PartOfSpeech));
                fc.AddBinaryFeature(GetFeatureId(dist, T.ChildWord, c.Word));
                fc.AddBinaryFeature(GetFeatureId(dist, T.ChildPOS, c.PartOfSpeech));
                fc.AddBinaryFeature(GetFeatureId(dist, T.ParentChildWord, p.Word, c.Word));
                fc.AddBinaryFeature(GetFeatureId(dist, T.ParentChildPOS, p.PartOfSpeech, c.PartOfSpeech));
                fc.AddBinaryFeature(GetFeatureId(dist, T.ParentChildWordPOS, p.Word, c.Word, p.PartOfSpeech, c.PartOfSpeech));
                fc.AddBinaryFeature(GetFeatureId(dist, T.PosWordPos, p.PartOfSpeech, c.Word, c.PartOfSpeech));
                fc.AddBinaryFeature(GetFeatureId(dist, T.WordWordPos, p.Word, c.Word, c.PartOfSpeech));
                fc.AddBinaryFeature(GetFeatureId(dist, T.WordPosPos, p.Word, p.PartOfSpeech, c.PartOfSpeech));
                fc.AddBinaryFeature(GetFeatureId(dist, T.WordPosWord, p.Word, p.PartOfSpeech, c.Word));
                if (pIsLong)
                {
                    fc.AddBinaryFeature(GetFeatureId(dist, T.ParentStemPOS, p.Stem, p.PartOfSpeech));
                    fc.AddBinaryFeature(GetFeatureId(dist, T.ParentStem, p.Stem));
                    fc.AddBinaryFeature(GetFeatureId(dist, T.StemPosPos, p.Stem, p.PartOfSpeech, c.PartOfSpeech));
                }
                if (cIsLong)
                {
                    fc.AddBinaryFeature(GetFeatureId(dist, T.ChildStemPOS, c.Stem, c.PartOfSpeech));
                    fc.AddBinaryFeature(GetFeatureId(dist, T.ChildStem, c.Stem));
                    fc.AddBinaryFeature(GetFeatureId(dist, T.PosStemPos, p.PartOfSpeech, c.Stem, c.PartOfSpeech));
                }
                if (pIsLong || cIsLong)
                {
                    fc.AddBinaryFeature(GetFeatureId(dist, T.ParentChildStem, p.Stem, c.Stem));
                    fc.AddBinaryFeature(GetFeatureId(dist, T.ParentChildStemPOS, p.Stem, c.Stem, p.PartOfSpeech, c.PartOfSpeech));
                    fc.AddBinaryFeature(GetFeatureId(dist, T.StemStemPos, p.Stem, c.Stem, c.PartOfSpeech));
                    fc.AddBinaryFeature(GetFeatureId(dist, T.StemPosStem, p.Stem, p.PartOfSpeech, c.Stem));
                }
                fc.AddBinaryFeature(GetFeatureId(dist, T.PosInner, p.PartOfSpeech, pn.PartOfSpeech, cp.PartOfSpeech, c.PartOfSpeech));
                fc.AddBinaryFeature(GetFeatureId(dist, T.PosOuter, p.PartOfSpeech, pp.PartOfSpeech, cn.PartOfSpeech, c.PartOfSpeech));
                fc.AddBinaryFeature(GetFeatureId(dist, T.PosRight, p.PartOfSpeech, pn.PartOfSpeech, cn.PartOfSpeech, c.PartOfSpeech));
                fc.AddBinaryFeature(GetFeatureId(dist, T.PosLeft, p.PartOfSpeech, pp.PartOfSpeech, cp.PartOfSpeech, c.PartOfSpeech));

                // One feature per distinct in-between tag. The iteration order does not change the
                // set emitted.
                for (int bintag = tagCountBetween - 1; 0 <= bintag; --bintag)
                {
                    fc.AddBinaryFeature(GetFeatureId(dist, T.PosBetween, p.PartOfSpeech, c.PartOfSpeech, tagBetweenOrdered[bintag]));
                }
                dist = 0;
            }
        }

        /// <summary>
        /// Get a featureId given a unique index (template) for each feature type and any additional parameters to that feature type. Additional parameters are hashcodes
        /// of word or pos tags.
        /// </summary>
        private int GetFeatureId(int dist, T template)
        {
            // Ids are a weighted sum of hashes, with a separate multiplier for each argument
            // position, so swapping parent and child values gives a different id. Overflow wraps
            // in the default unchecked context, and distinct inputs can collide.
            return dist * FeatureMod + P1 * (int)template;
        }
        private int GetFeatureId(int dist, T template, int a)
        {
            return dist * FeatureMod + P1 * (int)template + a * P2;
        }
        private int GetFeatureId(int dist, T template, int a, int b)
        {
            return dist * FeatureMod + P1 * (int)template + a * P2 + b * P3;
        }
        private int GetFeatureId(int dist, T template, int a, int b, int c)
        {
            return dist * FeatureMod + P1 * (int)template + a * P2 + b * P3 + c * P4;
        }

        private int GetFeatureId(int dist, T template, int a, int b, int c, int d)
        {
            return dist * FeatureMod + P1 * (int)template + a * P2 + b * P3 + c * P4+ d * P5;
        }

        /// <summary>
        /// An index into the set of features, specific to this featureizaion scheme.
        /// </summary>
        private enum T
        {
            /// <summary>
            /// The member value is multiplied into every id, so inserting or reordering members
            /// changes the ids of all later templates.
            /// </summary>
            Bias,
            ParentWordPOS,
            ParentWord,
            ParentPOS,
            ChildWordPOS,
            ChildWord,
            ChildPOS,
            ParentChildWord,
            ParentChildPOS,
            ParentChildWordPOS,
            PosWordPos,
            WordWordPos,
            WordPosPos,
            WordPosWord,
            ParentStemPOS,
            ParentStem,
            ChildStemPOS,
            ChildStem,
            ParentChildStem,
            ParentChildStemPOS,
            PosStemPos,
            StemStemPos,
            StemPosPos,
            StemPosStem,
            PosInner,
            PosOuter,
            PosRight,
            PosLeft,
            PosBetween,
        }

        /// <summary>
        /// A rapper around Token, with the added ability to turn a token into a start, end, or root token.
        /// </summary>
        public class DigestedToken
        {
            /// <summary>
            /// These hold string.GetHashCode values. .NET does not guarantee those are stable
            /// across runtimes or processes, so the ids built from them are not either.
            /// </summary>
            public int Word;
            public int Stem;
            public int PartOfSpeech;

            public DigestedToken()
            { }
            public DigestedToken(Sentence.Token t)
            {
                Word = t.Word.GetHashCode();
                PartOfSpeech = t.PartOfSpeech.GetHashCode();
            }
            internal void SetToPre()
            {
                // Pads put the same hash in all three fields, so Stem == Word and they never
                // trigger stem features.
                Stem = PartOfSpeech = Word = "<S>".GetHashCode();
            }
            internal void SetToRoot()
            {
                Stem = PartOfSpeech = Word = "__ROOT__".GetHashCode();
            }
            internal void SetToPost()
            {
                Stem = PartOfSpeech = Word = "</S>".GetHashCode();
            }
            internal void SetToToken(Sentence.Token t)
            {
                Word = t.Word.GetHashCode();
                // For example, "Running" gives the stem "runni", and "Cat" gives "cat".
                Stem = (t.Word.Length > 5 ? t.Word.Substring(0, 5) : t.Word).ToLowerInvariant().GetHashCode();
                PartOfSpeech = t.PartOfSpeech.GetHashCode();
            }
        }
    }
}
