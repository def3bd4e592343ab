/*
 * Feature consumers that update a weight vector during online learning. Feature ids are hashed
 * into the vector by a modulo. The averaging variant keeps a running sum of each weight over
 * timesteps lazily: it settles a weight's sum only when that weight changes, or when
 * CompleteSummation is called.
 */
using System;

namespace Common.DependencyParsing.DependencyLabeling {
    public class UpdateConsumer : IFeatureConsumer {
        int Len;
        public double[] Weights;
        public double UpdateStrength;

        public UpdateConsumer(double[] weights) {
            Weights = weights;
            Len = weights.Length;
            UpdateStrength = 0;
        }

        public void AddBinaryFeature(int featureId) {
            // Casting to uint before the modulo maps negative ids into the array's range instead
            // of giving a negative index.
            Weights[((uint)featureId) % Len] += UpdateStrength;
        }

        public void AddRealFeature(int featureId, double value) {
            Weights[((uint) featureId) % Len] += UpdateStrength * value;
        }
    }

    /// <summary>
    /// Takes last written-to time into account for averaging
    /// </summary>
    public class AveragingUpdateConsumer : IFeatureConsumer {
        int Len;
        public int Timestep;
        public double[] Weights;
        public double[] SummedWeights;
        public int[] LastUpdate;
        public double UpdateStrength;

        public AveragingUpdateConsumer(double[] weights, double[] summedWeights) {
            Weights = weights;
            Len = weights.Length;
            UpdateStrength = 0;
            SummedWeights = summedWeights;
            LastUpdate = new int[Len];
            Array.Clear(LastUpdate, 0, Len);
        }

        public void AddBinaryFeature(int featureId) {
            AddRealFeature(featureId, 1);
        }

        public void AddRealFeature(int featureId, double value) {
            long index = ((uint) featureId) % Len;
            // Before a weight changes, its old value is credited for every step it held. For
            // example, weight 0.5 last settled at step 3 and updated at step 7 adds 4 × 0.5 = 2 to
            // its sum.
            if (LastUpdate[index] < Timestep) {
                SummedWeights[index] += (Timestep - LastUpdate[index]) * Weights[index];
                LastUpdate[index] = Timestep;
            }

            Weights[index] += UpdateStrength * value;
        }

        /// <summary>
        /// Brings every slot's sum up to the current Timestep. Call it before reading SummedWeights
        /// so that weights untouched since their last update are counted.
        /// </summary>
        public void CompleteSummation() {
            for (int i = 0; i < Len; ++i) {
                if (LastUpdate[i] < Timestep) {
                    SummedWeights[i] += (Timestep - LastUpdate[i]) * Weights[i];
                    LastUpdate[i] = Timestep;
                }
            }
        }
    }
}
