namespace Common.DependencyParsing.DependencyLabeling
{
    /// <summary>
    /// The outputs of a sequence chosen so far, by position.
    /// </summary>
    public interface IOutputView<O>
    {
        O this[int i] { get; }
    }

    /// <summary>
    /// Features of the output at one position of a sequence, given side information, the inputs and the outputs.
    /// </summary>
    public interface ISequenceFeaturizer<S, I, O>
    {
        /// <summary>How many outputs before a position its features may look at.</summary>
        int ContextWidth { get; }

        /// <summary>
        /// The trainer calls this for every pos from 0 through input.Length inclusive, so pos can
        /// be one past the last input.
        /// </summary>
        void GenerateFeatures(S sideInfo, I[] input, IOutputView<O> output, int pos, IFeatureConsumer ifc);
    }
}
