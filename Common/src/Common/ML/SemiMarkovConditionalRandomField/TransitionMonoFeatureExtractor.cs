/*
 * Emits one boolean feature per label transition, naming the previous and current labels, only
 * while UseTransition is set; no real-valued features are produced.
 */
using System;
using System.Collections.Generic;


namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
    class TransitionMonoFeatureExtractor : IFeatureGenerator<SemiCRFTransitionExample<string,string,Sentence>>
    {
        public bool UseTransition;

        public TransitionMonoFeatureExtractor(bool useTransition)
        {
            UseTransition = useTransition;
        }

        public IEnumerable<string> GetBoolFeatures(SemiCRFTransitionExample<string,string,Sentence> instance)
        {
            if (UseTransition)
            {
                // Order matters: previous label X then current Y gives "LS=X&Y", distinct from
                // "LS=Y&X".
                String transitionFeature = "LS=" + instance.previousLabel + "&" + instance.currentLabel;

                yield return transitionFeature;
            }
        }

        public IEnumerable<RealFeature> GetRealFeatures(SemiCRFTransitionExample<string,string,Sentence> instance)
        {
            // Empty iterator, so callers get an empty sequence rather than null.
            yield break;
        }
    }
}
