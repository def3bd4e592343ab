/*
 * Assigns dependency labels to the arcs of an already parsed sentence using a linear model and
 * beam search. Train maps label strings to dense integer ids and precomputes a PreppedSentence for
 * each training and held-out sentence. It then runs perceptron training, which returns the weights
 * and the list of output ids the model may produce. Label builds a PreppedSentence for the given
 * parse, beam-searches label ids and maps them back to strings through _outputNames. SaveBinary
 * and LoadBinary write and read the same field sequence between two marker strings, so a saved
 * model reloads with identical features and search settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.IO;
using Common.Utils;
using Common.DependencyParsing;

namespace Common.DependencyParsing.DependencyLabeling
{
    public class DependencyLabeler
    {
        private DepLabelFeatures _features;
        private List<int> _outputIds;
        private List<string> _outputNames;
        private double[] _weights;
        private int _beamWidth;
        private double _thresholdPruning;

        /// <summary>
        /// bits fixes the weight table at 2^bits entries. histogram and threshold go to training
        /// and are also stored as the beam width and pruning threshold that Label uses.
        /// </summary>
        public static DependencyLabeler Train(
            IEnumerable<Tuple<Sentence, int[], string[]>> train,
            IEnumerable<Tuple<Sentence, int[], string[]>> heldout,
            int bits, int epochs, int histogram = 1, double threshold = 100)
        {
            var idMap = new Dictionary<string, int>();
            var ids = new List<string>();
            // Each new string gets the next free id in first-seen order. For example, "nsubj",
            // "det", "nsubj" map to 0, 1, 0. The slot-0 label of every array is mapped as well.
            Func<string, int> mapId =
                (s) =>
                {
                    int v;
                    if (idMap.TryGetValue(s, out v))
                        return v;
                    var i = ids.Count;
                    ids.Add(s);
                    idMap[s] = i;
                    return i;
                };
            Func<string[], int[]> mapLabels = (ls) =>
            {
                var ret = new int[ls.Length];
                for (int i = 0; i < ls.Length; i++)
                    ret[i] = mapId(ls[i]);
                return ret;
            };
            
            // Each entry holds the prepped sentence, the parse as input and the label ids as the
            // output sequence to learn.
            var t = new List<Tuple<PreppedSentence, int[], int[]>>();
            var h = new List<Tuple<PreppedSentence, int[], int[]>>();
            using (var timer = new Timer("Prepping data"))
            {
                foreach (var s in train)
                    t.Add(Tuple.Create(
                        new PreppedSentence(s.Item1, s.Item2), s.Item2, mapLabels(s.Item3)));
                foreach (var s in heldout)
                    h.Add(Tuple.Create(
                        new PreppedSentence(s.Item1, s.Item2), s.Item2, mapLabels(s.Item3)));
            }

            // Context width 0 is stored with the model and rebuilt on load.
            var features = new DepLabelFeatures(bits, 0);
            // Equals mask + 1 inside DepLabelFeatures, so every feature id it produces indexes
            // this weight array.
            var numFeatures = 1 << bits;
            List<int> outputIds;

            double[] weights;
            using (var timer = new Timer("training labeler"))
                weights = SeqModelTrainer<PreppedSentence, int, int>.PerceptronTrain(t, h,
                    features, numFeatures, epochs, histogram, threshold, out outputIds);

            // ids is passed as the output names because the index of each string is its id, which
            // is how Label turns ids back into strings.
            return new DependencyLabeler(features, outputIds, ids, weights, histogram, threshold);
        }

        public DependencyLabeler(DepLabelFeatures features, List<int> outputIds,
            List<string> outputNames, double[] weights,
            int beamWidth, double thresholdPruning)
        {
            _features = features;
            _outputIds = outputIds;
            _outputNames = outputNames;
            _weights = weights;
            _beamWidth = beamWidth;
            _thresholdPruning = thresholdPruning;
        }

        public DependencyLabeler(string filename)
        {
            using (var sb = new SerializationBuffer(filename, System.IO.FileAccess.Read))
                LoadBinary(sb);
        }

        public DependencyLabeler(SerializationBuffer sb)
        {
            LoadBinary(sb);
        }

        public void Save(string s)
        {
            using (var sb = new SerializationBuffer(s, System.IO.FileAccess.Write))
                SaveBinary(sb);
        }

        /// <summary>
        /// The write order must match LoadBinary's read order field for field.
        /// </summary>
        public void SaveBinary(SerializationBuffer sb)
        {
            sb.WriteString("DependencyLabeler_v1");
            sb.WriteInt(_features.Bits);
            sb.WriteInt(_features.ContextWidth);
            sb.WriteIntArray(_outputIds.ToArray());
            sb.WriteInt(_outputNames.Count);
            for (int i = 0; i < _outputNames.Count; i++)
                sb.WriteString(_outputNames[i]);
            sb.WriteDoubleArray(_weights);
            sb.WriteInt(_beamWidth);
            sb.WriteDouble(_thresholdPruning);
            sb.WriteString("EndDependencyLabeler_v1");
        }

        private void LoadBinary(SerializationBuffer sb)
        {
            // Either marker string failing to match throws, which rejects data that is not a
            // labeler or was read out of step.
            if (sb.ReadString() != "DependencyLabeler_v1")
                throw new Exception("format of serialized dependency labeler is not correct");
            var qbits = sb.ReadInt();
            var cwidth = sb.ReadInt();
            // Only bits and context width are stored, so the featurizer is rebuilt from them
            // rather than read back.
            _features = new DepLabelFeatures(qbits, cwidth);
            _outputIds = sb.ReadIntArray().ToList();
            var oc = sb.ReadInt();
            _outputNames = new List<string>();
            for (int i = 0; i < oc; i++)
                _outputNames.Add(sb.ReadString());
            _weights = sb.ReadDoubleArray();
            _beamWidth = sb.ReadInt();
            _thresholdPruning = sb.ReadDouble();
            if (sb.ReadString() != "EndDependencyLabeler_v1")
                throw new Exception("format of serialized dependency labeler is not correct");
        }

        /// <summary>
        /// parse uses slot 0 for the root, as the reader produces it. The result has one string per
        /// id that BeamSearch returns.
        /// </summary>
        public string[] Label(Sentence s, int[] parse)
        {
            var sent = new PreppedSentence(s, parse);
            var ret = SeqModelUtils<PreppedSentence, int, int>.BeamSearch(sent, parse,
                _features, _outputIds, _weights,
                _beamWidth, _thresholdPruning);
            var rets = new string[ret.Length];
            for (int i = 0; i < ret.Length; i++)
                rets[i] = _outputNames[ret[i]];
            return rets;
        }
    }
}
