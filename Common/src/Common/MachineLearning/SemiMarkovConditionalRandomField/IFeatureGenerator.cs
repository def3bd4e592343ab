using System.Collections.Generic;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
    /// <summary>
    /// The features of an example of the semi-Markov CRF: binary ones by name, real-valued ones with their values.
    /// </summary>
    public interface IFeatureGenerator<T>
    {
        /// <summary>
        /// SemiCRF maps these names to ids and drops names whose id comes back negative. A name
        /// yielded twice is counted twice.
        /// </summary>
        IEnumerable<string> GetBoolFeatures(T instance);
        IEnumerable<RealFeature> GetRealFeatures(T instance);
    }

    /// <summary>
    /// The segments a semi-Markov CRF considers: those a labelled input holds, and those that may start at a
    /// position, at most MaxSegmentLength long.
    /// </summary>
    public interface IExampleFactory<L, O, C>
    {
        IEnumerable<SemiCRFExample<L, O, C>> GetObservedExamples(List<Segment<L>> segments, SemiCRFGlobalContext<O, C> context);
        /// <summary>
        /// Each example must start at startPosition and end inside the input; SemiCRF takes its end
        /// as startPosition + length - 1.
        /// </summary>
        IEnumerable<SemiCRFExample<L, O, C>> GetPossibleExamples(int startPosition, SemiCRFGlobalContext<O, C> context);
        int MaxSegmentLength { get; }
    }

    /// <summary>
    /// How often a phrase was seen with each tag.
    /// </summary>
    public interface IPhraseCountDictionary
    {
        Counter<string> TagCounts(string phrase);
    }
}
