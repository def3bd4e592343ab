namespace Common.PerceptronUtil
{
    /// <summary>
    /// The weights of a perceptron, one a feature id, with their running totals for averaging.
    /// </summary>
    public interface IWeightVector
    {
        /// <summary>The number of features.</summary>
        int Count();
        /// <summary>
        /// The number of updates so far, the count that LastUpdated refers to.
        /// </summary>
        int NumUpdates();
        /// <summary>The weight of feature f.</summary>
        double FWeight(int f);
        /// <summary>The total of feature f's weights over the updates, for the average.</summary>
        double TWeight(int f);
        /// <summary>The update when feature f last changed.</summary>
        int LastUpdated(int f);
        void UpdateWeight(int f, double d);
        void AddWeightedFeat(int f, double w);
        void Clear(int f);
        /// <summary>Adds the feature vector to the weights, and to the totals when bUpdateAverage.</summary>
        void Update(FeatureVector fv, bool bUpdateAverage);
        /// <summary>The averaged weights.</summary>
        IWeightVector GetAverageWV();
    }
}
