/*
 * Forwards each feature to InnerConsumer after translating its id with FeatureIdMap.Lookup,
 * passing any real value through unchanged; the constructor sets only the map, so InnerConsumer
 * must be assigned before any Add call.
 */
using System.Linq;

namespace Common.DependencyParsing
{
    /// <summary>
    /// Compact the IDs of a feature consumer.
    /// </summary>
    public class FeatureCompactor : IFeatureConsumer
    {
        public IFeatureConsumer InnerConsumer;
        public CompactRangeMap FeatureIdMap;

        public FeatureCompactor(CompactRangeMap crm)
        {
            FeatureIdMap = crm;
        }

        


        public void AddBinaryFeature(int featureId)
        {
            InnerConsumer.AddBinaryFeature(MapId(featureId));
        }

        public void AddRealFeature(int featureId, double value)
        {
            InnerConsumer.AddRealFeature(MapId(featureId), value);
        }

        /// <summary>
        /// Every feature id, binary or real, goes through this one lookup.
        /// </summary>
        private int MapId(int featureId)
        {
            return FeatureIdMap.Lookup(featureId);
        }    
    }
}
