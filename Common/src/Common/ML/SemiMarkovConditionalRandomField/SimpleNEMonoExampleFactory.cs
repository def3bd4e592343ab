using System;
using System.Collections.Generic;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
    class SimpleNERMonoExampleFactory : IExampleFactory<String, String, Sentence>
    {
        int m_maxEntityLength;

        List<string> m_possibleEntityLabels;
        List<string> m_possibleNonEntityLabels;

        public SimpleNERMonoExampleFactory(int maxLen, List<String> possibleE, List<String> possibleNonE)
        {
            m_maxEntityLength = maxLen;
            m_possibleEntityLabels = possibleE;
            m_possibleNonEntityLabels = possibleNonE;
        }

        public IEnumerable<SemiCRFExample<String, String, Sentence>> GetObservedExamples(List<Segment<String>> segments, SemiCRFGlobalContext<String, Sentence> context)
        {
            foreach (Segment<String> segment in segments)
            {
                // endPos is inclusive, so the length is end minus start plus one; a segment at
                // positions 3 to 5 has length 3.
                yield return new SemiCRFExample<string, string, Sentence>(segment.startPos, segment.endPos - segment.startPos + 1, context, segment.label);
            }
        }

        public IEnumerable<SemiCRFExample<String, String, Sentence>> GetPossibleExamples(int startPosition, SemiCRFGlobalContext<String, Sentence> context)
        {
            // Capped so a span never runs past the input: with inputLength 10, startPosition 8 and
            // a maximum of 5, lengths stop at 2.
            int maxLen = m_maxEntityLength;

            //trim off the end of the document in the max length
            if (startPosition + maxLen >= context.inputLength)
                maxLen = context.inputLength - startPosition;

            //loop over the lengths
            for (int len = 1; len <= maxLen; len++)
            {                
                //check to see if the segment of length 'len' starting at 'startPosition' is an entity: if so, loop over possible entity labels
                Entity target = context.otherContext.GetTargetEntityByIndex(startPosition, len);                
                // Only spans that match a target entity get entity labels; other lengths yield
                // nothing.
                if (target != null)
                {
                    foreach (String entityLabel in m_possibleEntityLabels)
                    {
                        yield return new SemiCRFExample<string, string, Sentence>(startPosition, len, context, entityLabel);
                    }
                }
            }

            //finally, decide if this is a "Non-Entity" label and emit that value
            foreach (String nonEntityLabel in m_possibleNonEntityLabels)
            {
                // Non-entity candidates are always single positions and are emitted whether or not
                // any entity matched.
                yield return new SemiCRFExample<string, string, Sentence>(startPosition, 1, context, nonEntityLabel);
            }
        }

        /// <summary>
        /// Returns the configured maximum, not the end-of-input trimmed length.
        /// </summary>
        public int MaxSegmentLength
        {
            get
            {
                return m_maxEntityLength;
            }
        }
    }
}
