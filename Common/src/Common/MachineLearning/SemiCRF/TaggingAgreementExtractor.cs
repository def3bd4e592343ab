/*
 * Produces one real feature per candidate segment: a fixed negative value when the segment's span
 * and label exactly match a reference segment, and 0 otherwise. The reference segments come from
 * the sentence's gold entities plus a one-token "O" segment for every uncovered word. They are
 * rebuilt whenever a new sentence object is seen. No boolean features are produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
    class TaggingAgreementExtractor : IFeatureGenerator<SemiCRFExample<string, string, Sentence>>
    {
        String m_otherLabel = "O";
        String fName = "C-Match";
        Dictionary<Pair<int, int>, string> m_givenLabels = null;
        /// <summary>
        /// Value given to a match: -1 divided by the number of reference segments.
        /// </summary>
        double matchValue;

        /// <summary>
        /// Keys each segment by its inclusive start and end, and a repeated span throws. Three
        /// entities and five uncovered words give 8 segments and a matchValue of -0.125; an empty
        /// list gives negative infinity.
        /// </summary>
        public void SetGiven(List<Segment<string>> segments)
        {

            m_givenLabels = new Dictionary<Pair<int, int>, string>();
            matchValue = -1.0 / segments.Count;

            foreach (var segment in segments)
            {

                m_givenLabels.Add(new Pair<int, int>(segment.startPos, segment.endPos), segment.label);

            }

        }


        public IEnumerable<string> GetBoolFeatures(SemiCRFExample<string, string, Sentence> instance)
        {

            yield break;
        }

        Sentence m_lastSentence = null;

        public IEnumerable<RealFeature> GetRealFeatures(SemiCRFExample<string, string, Sentence> instance)
        {
            // Reference segments are rebuilt only when a new sentence object arrives, which
            // replaces any set earlier through SetGiven.
            if (!(object.ReferenceEquals(instance.context.otherContext, m_lastSentence)))
            {
                m_lastSentence = instance.context.otherContext;
                var goldEntities = m_lastSentence.GoldEntities;

                HashSet<int> built = new HashSet<int>();
                foreach (var entity in goldEntities)
                {
                    foreach (var position in entity.GetPositions())
                    {
                        built.Add(position);
                    }
                }

                List<Segment<string>> given = new List<Segment<string>>();
                foreach (var entity in goldEntities)
                {
                    var positions = entity.GetPositions();
                    // The first and last returned positions are taken as the span, so GetPositions
                    // must be non-empty and in order.
                    int start = positions[0], end = positions[positions.Length - 1];
                    string tag = entity.tag;
                    given.Add(new Segment<string>(start, end, tag));
                }


                for (int i = 0; i < m_lastSentence.Words.Length; i++)
                {

                    if (!built.Contains(i))
                    {

                        given.Add(new Segment<string>(i, i, m_otherLabel));

                    }

                }

                SetGiven(given);
            }


            string label = m_otherLabel;
            bool found = true;
            // The end is inclusive, so start 2 with length 3 looks up (2,4). A miss falls back to
            // "O" but is treated as not found.
            if (!m_givenLabels.TryGetValue(new Pair<int, int>(instance.startPosition, instance.length + instance.startPosition - 1), out label))
            { 
                
                label = "O";
                found = false;
            
            }

            double value = 0.0;

            // Only an exact span-and-label match gets matchValue; every other candidate still gets
            // the feature, with value 0.
            if (found && label.Equals(instance.currentLabel))
            {

                value = matchValue;
            
            }

            yield return new RealFeature(fName, value);
            yield break;
        }
    }
}
