/*
 * Sums a linear score: each reported feature adds its weight, scaled by value for real features,
 * into Score. Ids are cast to uint and reduced modulo the weight count.
 */
namespace Common.DependencyParsing.DependencyLabeling
{
    public class DotProductConsumer : IFeatureConsumer
    {
        public double[] Weights;
        public double Score;
        int Len;

        public DotProductConsumer(double[] weights)
        {
            Weights = weights;
            Len = weights.Length;
            Score = 0;
        }

        public void AddBinaryFeature(int featureId) { Score += Weights[(uint)featureId % Len]; }
        public void AddRealFeature(int featureId, double value) { Score += Weights[(uint)featureId % Len] * value; }
    }
}
