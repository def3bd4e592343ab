using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.DependencyParsing.DependencyLabeling
{
    /// <summary>
    /// Trains the weights of a sequence model, as SeqModelUtils.BeamSearch decodes it, with the averaged perceptron.
    /// </summary>
    public static class SeqModelTrainer<S, I, O>
    {
        /// <summary>
        /// Runs the epochs over train (side information, inputs, gold outputs); after each, decodes heldout with the
        /// averaged weights and keeps the weights that get most outputs right (position 0 left out).
        /// outputs: the outputs seen in train, in the order first seen; the weights are indexed by feature id modulo numFeatures.
        /// </summary>
        public static double[] PerceptronTrain(IEnumerable<Tuple<S, I[], O[]>> train, IEnumerable<Tuple<S, I[], O[]>> heldout,
            ISequenceFeaturizer<S, I, O> f, int numFeatures, int epochs, int histogram, double threshold, out List<O> outputs)
        {
            // train is enumerated here and again each epoch, so it must yield the same sequences
            // in the same order every time.
            outputs = train.SelectMany(t => t.Item3).Distinct().ToList();
            var weights = new double[numFeatures];
            var summed = new double[numFeatures];
            var update = new AveragingUpdateConsumer(weights, summed);
            double[] best = null;
            double bestAccuracy = double.NegativeInfinity;
            for (int epoch = 1; epoch <= epochs; epoch++)
            {
                int errors = 0;
                foreach (var t in train)
                {
                    var predicted = SeqModelUtils<S, I, O>.BeamSearch(t.Item1, t.Item2, f, outputs, weights, histogram, threshold);
                    // Updates happen only for a whole-sequence mismatch. Gold features get +1 and
                    // predicted features get -1, so features common to both cancel.
                    if (!predicted.SequenceEqual(t.Item3))
                    {
                        errors++;
                        AddFeatures(f, t, t.Item3, update, 1);
                        AddFeatures(f, t, predicted, update, -1);
                    }
                    // Advances once per training sequence, wrong or not, and is never reset, so
                    // the average spans all epochs.
                    update.Timestep++;
                }
                update.CompleteSummation();
                // Max(1, ...) covers an empty train. For example, 3 sequences over 2 epochs give
                // Timestep 6 after epoch 2.
                var averaged = summed.Select(w => w / Math.Max(1, update.Timestep)).ToArray();
                double accuracy = Accuracy(heldout, f, outputs, averaged, histogram, threshold);
                Console.WriteLine("Epoch {0}: {1} training sequences wrong, held-out accuracy {2:p}", epoch, errors, accuracy);
                // With >=, a later epoch replaces an equally accurate earlier one.
                if (accuracy >= bestAccuracy)
                {
                    bestAccuracy = accuracy;
                    best = averaged;
                }
            }
            // best is null only when epochs < 1, and then the zero-filled weights are returned.
            return best ?? weights;
        }

        private static void AddFeatures(ISequenceFeaturizer<S, I, O> f, Tuple<S, I[], O[]> t, O[] outputs, AveragingUpdateConsumer update, double strength)
        {
            update.UpdateStrength = strength;
            var view = new ArrayOutputView<O>(outputs);
            for (int pos = 0; pos <= t.Item2.Length; pos++)
                f.GenerateFeatures(t.Item1, t.Item2, view, pos, update);
        }

        /// <summary>The share of outputs (position 0 left out) the weights get right; 0 when there are none.</summary>
        private static double Accuracy(IEnumerable<Tuple<S, I[], O[]>> data, ISequenceFeaturizer<S, I, O> f, List<O> outputs,
            double[] weights, int histogram, double threshold)
        {
            int right = 0, total = 0;
            var cmp = EqualityComparer<O>.Default;
            foreach (var t in data)
            {
                var predicted = SeqModelUtils<S, I, O>.BeamSearch(t.Item1, t.Item2, f, outputs, weights, histogram, threshold);
                // Position 0 is skipped. The gold array must be at least as long as the
                // prediction, or indexing throws.
                for (int i = 1; i < predicted.Length; i++, total++)
                    if (cmp.Equals(predicted[i], t.Item3[i]))
                        right++;
            }
            return total == 0 ? 0 : (double)right / total;
        }
    }
}
