using System.Collections.Generic;
using Common.Collections;

namespace Common.MachineLearning
{
    /// <summary>
    /// The features of an example of type T when labelled y, for a MaxEntModel: binary feature ids, and real
    /// features as (id, value).
    /// </summary>
    public interface IPolychotFeatures<T>
    {
        /// <summary>
        /// Binary and real features are asked for with the same x, label y and fTest flag, so
        /// together they describe one labelled example.
        /// </summary>
        IEnumerable<int> BinaryFeatures(T x, int y, bool fTest);
        IEnumerable<Pair<int, double>> RealFeatures(T x, int y, bool fTest);
    }

    /// <summary>
    /// The labels an example of type T may take.
    /// </summary>
    public interface IPolychotGenerator<T>
    {
        IEnumerable<int> Candidates(T x);
    }

    /// <summary>
    /// An example given as its binary features' names and its target's name.
    /// </summary>
    public interface IBinaryFeatureEvent
    {
        IEnumerable<string> Features { get; }
        string Target { get; }
    }
}
