namespace Common.DependencyParsing
{
    /// <summary>
    /// Takes the features of one item, each by its id (binary features have the value 1).
    /// </summary>
    public interface IFeatureConsumer
    {
        void AddBinaryFeature(int featureId);

        /// <summary>
        /// The trainer uses one consumer for both gold and predicted sequences and switches only
        /// its UpdateStrength between them.
        /// </summary>
        void AddRealFeature(int featureId, double value);
    }

    /// <summary>
    /// Gives the features of each possible arc of a sentence.
    /// </summary>
    public interface IFeaturizer
    {
        /// <summary>Prepares for the arcs of s.</summary>
        void NewSentence(Sentence s);

        /// <summary>Hands the features of the arc parent -> child (words from 1, 0 the root) to fc.</summary>
        void GetFeatures(int parent, int child, IFeatureConsumer fc);
    }
}
