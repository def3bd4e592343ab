/*
 * Trains, evaluates, explains and saves a multi-class maximum-entropy classifier. Its input is
 * whitespace-separated text lines: a label, a weight, then features, where a token containing '='
 * is a real-valued name=value feature and any other token is a binary feature. Train parses each
 * line into an Event through three vocabularies held as fields, feeds the
 * PolychotClassifierDataset one weighted group per line with one example per class, then hands the
 * dataset to MaxEntModel. Features turns a (feature id, class) pair into a parameter index, and
 * Generator offers every class as a candidate. Test, the Eval and contribution methods, Describe
 * and the weight getters read the vocabularies, m_rgiTgt and m_model, so Train or Load must run
 * first.
 */
using System;
using System.Xml.Serialization;
using System.Linq;
using System.Text;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

using Common.Collections;
using Common.Text;
using Common.IO;
using Common.LinearAlgebra;
using Common.MachineLearning;
using Common.Numeric;
using Common.Utils;

namespace Common.MachineLearning
{
    public class SimpleMaxent
    {
        protected Vocab m_vocabBinary;
        protected Vocab m_vocabReal;
        protected Vocab m_vocabTarget;
        /// <summary>
        /// Target ids in the order given to Train. Its length is the class count and the stride of
        /// the parameter layout, and a class's position in it (not its id) picks the
        /// confusion-matrix row.
        /// </summary>
        protected int[] m_rgiTgt;
        protected MaxEntModel<Event> m_model;

        public SimpleMaxent()
        {
        }

        public void Train(string sOutputClasses, string sFilename, double dPrior)
        {
            // Defaults to four worker threads for the dataset.
            Train(sOutputClasses, sFilename, dPrior, 4);
        }

        public Vocab TargetVocab
        {
            get
            {
                return m_vocabTarget;
            }
        }

        public Vocab BinaryFeatureVocab
        {
            get
            {
                return m_vocabBinary;
            }
        }

        public Vocab RealValuedFeatureVocab
        {
            get
            {
                return m_vocabReal;
            }
        }

        public MaxEntModel<Event> MEModel
        {
            get
            {
                return m_model;
            }
        }

        public void Train(string sOutputClasses, string sFilename, double dPrior, int threads)
        {
            Train(sOutputClasses, FileEnum.GetLines(sFilename), dPrior, threads);
        }

        public void Train(string sOutputClasses, IEnumerable<string> vectors, double dPrior, int threads)
        {
            m_model = null;

            PolychotClassifierDataset dataset = new PolychotClassifierDataset();
            dataset.ThreadCount = threads;
            Features feats = null;

            m_rgiTgt = null;
            m_vocabTarget = new Vocab(false);
            m_vocabBinary = new Vocab(false);
            m_vocabReal = new Vocab(false);

            m_rgiTgt = VocabUtils.TokenizeToArray(sOutputClasses, m_vocabTarget);
            feats = new Features(m_rgiTgt.Length);
            // The model and the extraction loop below share feats and the same target array, so
            // both use one class order and one stride.
            m_model = new MaxEntModel<Event>(feats, new Generator(m_rgiTgt));

            Logger.WriteLine("Read {0} target classes", m_rgiTgt.Length);

            // first extract features from training examples

            using (Timer timer = new Timer("Extract features"))
            {
                dataset.BeginTraining();

                foreach (string sLine in vectors)
                {
                    Event e = new Event(sLine, m_vocabTarget, m_vocabBinary, m_vocabReal);

                    // Each input line becomes one group weighted by the line's weight, with one
                    // example per class. Only the example for the line's own target is flagged
                    // true, so a line whose label is not among the classes yields a group with no
                    // positive example.
                    dataset.BeginGroup(e.Weight);

                    for (int i = 0; i < m_rgiTgt.Length; i++)
                    {
                        dataset.BeginExample(m_rgiTgt[i] == e.Target);
                        dataset.AddBinaryFeatures(feats.BinaryFeatures(e, m_rgiTgt[i], false));
                        dataset.AddRealFeatures(feats.RealFeatures(e, m_rgiTgt[i], false));
                        dataset.EndExample();
                    }
                    dataset.EndGroup();
                }

                dataset.EndTraining();
            }
            // Locking follows extraction, once every training line has been parsed against the
            // vocabularies.
            m_vocabBinary.Lock();
            m_vocabReal.Lock();
            m_vocabTarget.Lock();

            // then train MaxEnt model
            m_model.Train(dataset, dPrior);
        }

        public void Test(string sFilename)
        {
            // One extra row and column, labelled "???", collect any actual or predicted id that
            // FindIndex cannot locate in m_rgiTgt.
            Matrix<double> mConfusion = new Matrix<double>(m_rgiTgt.Length + 1, m_rgiTgt.Length + 1);
            double dAccuracy = 0, dTotal = 0;
            int nC = 0;

            foreach (string sLine in FileEnum.GetLines(sFilename))
            {
                Event e = new Event(sLine, m_vocabTarget, m_vocabBinary, m_vocabReal);
                dTotal += e.Weight;
                int iOut = m_model.Label(e);
                if (iOut == e.Target)
                {
                    dAccuracy += e.Weight;
                }
                // nC counts cells that were still zero before this line's weight was added, i.e.
                // how many distinct (actual, predicted) pairs occur; it picks the print layout
                // below.
                if (0 == mConfusion[FindIndex(e.Target, m_rgiTgt), FindIndex(iOut, m_rgiTgt)])
                {
                    nC++;
                }
                mConfusion[FindIndex(e.Target, m_rgiTgt), FindIndex(iOut, m_rgiTgt)] += e.Weight;
            }

            // Accuracy is weight-based: correct weight over total weight, as a percentage. With no
            // lines both are 0 and the percentage comes out as NaN.
            Logger.WriteLine("Accuracy = {0} / {1} = {2:0.00}", dAccuracy, dTotal, dAccuracy * 100 / dTotal);
            string[] rgsLabels = new string[m_rgiTgt.Length + 1];
            for (int i = 0; i < m_rgiTgt.Length; i++)
            {
                rgsLabels[i] = m_vocabTarget[m_rgiTgt[i]];
            }
            rgsLabels[m_rgiTgt.Length] = "???";
            Logger.WriteLine("Confusion matrix");
            // The full grid is printed only when there are fewer than 20 labels and at least a
            // third of the n*n class pairs were seen. For example, 4 classes give 5 labels and
            // 16/3 = 5 by integer division, so at least 5 filled cells are needed; otherwise each
            // actual row is listed as its nonzero predictions.
            if (rgsLabels.Length < 20 && nC >= m_rgiTgt.Length * m_rgiTgt.Length / 3)
            {
                Logger.WriteLine(mConfusion.LabelMatrix(rgsLabels, rgsLabels).PrettyPrint());
            }
            else
            {
                for (int iT = 0; iT < m_rgiTgt.Length + 1; iT++)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("Actual: {0}", rgsLabels[iT]);
                    List<Pair<double, string>> d = new List<Pair<double, string>>();
                    for (int iG = 0; iG < m_rgiTgt.Length + 1; iG++)
                    {
                        if (mConfusion[iT, iG] > 0)
                        {
                            d.Add(new Pair<double, string>(mConfusion[iT, iG], rgsLabels[iG]));
                        }
                    }
                    // Orders a row's predictions by weight, largest first.
                    d.Sort(delegate(Pair<double, string> p1, Pair<double, string> p2)
                    {
                        return Math.Sign(p2.First - p1.First);
                    });
                    foreach (Pair<double, string> p in d)
                    {
                        sb.AppendFormat("\t{0}:{1}", p.Second, p.First);
                    }
                    Logger.WriteLine(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Parses a full training-format line, so the label and weight fields are still required,
        /// and returns one entry per class position with m_model.Score for that index.
        /// </summary>
        public KeyValuePair<string, double>[] EvalLine(string sLine)
        {
            KeyValuePair<string, double>[] rg = new KeyValuePair<string, double>[m_rgiTgt.Length];
            Event e = new Event(sLine, m_vocabTarget, m_vocabBinary, m_vocabReal);
            for (int i = 0; i < m_rgiTgt.Length; i++)
            {
                rg[i] = new KeyValuePair<string, double>(m_vocabTarget[i], m_model.Score(e, i));
            }
            return rg;
        }

        /// <summary>
        /// Fills each slot from the class index its distribution entry carries. Slots the
        /// distribution does not mention stay as default pairs with a null key and 0.
        /// </summary>
        public KeyValuePair<string, double>[] EvalDistribution(string sLine)
        {
            KeyValuePair<string, double>[] rg = new KeyValuePair<string, double>[m_rgiTgt.Length];
            Event e = new Event(sLine, m_vocabTarget, m_vocabBinary, m_vocabReal);
            List<Pair<int, double>> ld = m_model.Distribution(e);
            foreach (Pair<int, double> p in ld)
            {
                rg[p.First] = new KeyValuePair<string, double>(m_vocabTarget[p.First], p.Second);
            }
            return rg;
        }

        public KeyValuePair<string, double>[] EvalFeatureSet(HashSet<string> features)
        {
            string sRow = "";
            // Aggregate throws on an empty sequence, so an empty set leaves the feature text
            // empty.
            if (features.Count > 0)
            {
                sRow = features.Aggregate(delegate(string x, string y) { return x + " " + y; });
            }
            // Builds a line with the placeholder label "?" and weight 1.0; e.g. {a, b} gives "?
            // 1.0 a b", in the HashSet's enumeration order.
            sRow = string.Format("? 1.0 {0}", sRow);
            return EvalLine(sRow);
        }

        public List<KeyValuePair<string, double>> GetRealFeatureWeights(int targetClass)
        {
            List<KeyValuePair<string, double>> ld = new List<KeyValuePair<string, double>>();
            for (int i = 0; i < m_vocabReal.Count; i++)
            {
                // Real-valued parameters follow the whole binary block: real feature i for class c
                // sits at (i + binaryCount) * classCount + c. For example, 10 binary features, 3
                // classes, real feature 2 and class 0 give index 36.
                ld.Add(new KeyValuePair<string, double>(m_vocabReal[i], m_model.Params[(i + m_vocabBinary.Count) * m_rgiTgt.Length + targetClass]));
            }
            return ld;
        }

        public List<KeyValuePair<string, double>> GetBinaryFeatureWeights(int targetClass)
        {
            List<KeyValuePair<string, double>> ld = new List<KeyValuePair<string, double>>();
            for (int i = 0; i < m_vocabBinary.Count; i++)
            {
                // Binary parameters are laid out feature-major: feature i for class c is at i *
                // classCount + c, so feature 5 of class 1 with 3 classes is index 16.
                ld.Add(new KeyValuePair<string, double>(m_vocabBinary[i], m_model.Params[i * m_rgiTgt.Length + targetClass]));
            }
            return ld;
        }

        /// <summary>
        /// Returns, for each class position, the model's per-feature contributions for the event,
        /// binary entries first and real entries after, each named through its vocabulary.
        /// </summary>
        public List<KeyValuePair<string, double>>[] GetFeatureContributions(Event e)
        {
            List<KeyValuePair<string, double>>[] final = new List<KeyValuePair<string, double>>[m_rgiTgt.Length];
            for (int i = 0; i < m_rgiTgt.Length; i++)
            {
                final[i] = new List<KeyValuePair<string, double>>();
                List<KeyValuePair<int, double>> lsbin = m_model.BinaryFeatureContributions(e, i);
                List<KeyValuePair<int, double>> lsreal = m_model.RealFeatureContributions(e, i);
                foreach (KeyValuePair<int, double> sb in lsbin)
                {
                    // Contribution keys are parameter indices, and dividing by the class count
                    // recovers the feature id; e.g. key 16 with 3 classes is binary feature 5.
                    final[i].Add(new KeyValuePair<string, double>(m_vocabBinary[sb.Key / m_rgiTgt.Length], sb.Value));
                }
                foreach (KeyValuePair<int, double> sr in lsreal)
                {
                    final[i].Add(new KeyValuePair<string, double>(m_vocabReal[sr.Key / m_rgiTgt.Length], sr.Value));
                }
            }
            return final;
        }

        public List<KeyValuePair<string, double>>[] GetFeatureContributions(string sLine)
        {
            Event e = new Event(sLine, m_vocabTarget, m_vocabBinary, m_vocabReal);
            return GetFeatureContributions(e);
        }

        /// <summary>
        /// Sorts each class's list in place, descending by value or, when sortAbs is set, by
        /// magnitude, so large negative contributions rank high too.
        /// </summary>
        public List<KeyValuePair<string, double>>[] GetSortedFeatureContributions(Event e, bool sortAbs)
        {
            List<KeyValuePair<string, double>>[] final = GetFeatureContributions(e);
            for (int i = 0; i < m_rgiTgt.Length; i++)
            {
                if (sortAbs)
                    final[i].Sort(
                        delegate(KeyValuePair<string, double> x, KeyValuePair<string, double> y) { return Math.Abs(y.Value).CompareTo(Math.Abs(x.Value)); });
                else
                    final[i].Sort(
                        delegate(KeyValuePair<string, double> x, KeyValuePair<string, double> y) { return y.Value.CompareTo(x.Value); });
            }
            return final;
        }

        public List<KeyValuePair<string, double>>[] GetSortedFeatureContributions(string sLine, bool sortAbs)
        {
            Event e = new Event(sLine, m_vocabTarget, m_vocabBinary, m_vocabReal);
            return GetSortedFeatureContributions(e, sortAbs);
        }

        public void Explain(Event e)
        {
        }

        /// <summary>
        /// Linear search for a target id's position. An id that is not found returns
        /// m_rgiTgt.Length, which is the extra "???" slot in Test's confusion matrix.
        /// </summary>
        private int FindIndex(int p, int[] m_rgiTgt)
        {
            for (int i = 0; i < m_rgiTgt.Length; i++)
            {
                if (m_rgiTgt[i] == p)
                {
                    return i;
                }
            }
            return m_rgiTgt.Length;
        }

        public void Load(string sFilename)
        {
            using (SerializationBuffer sb = new SerializationBuffer(sFilename, FileAccess.Read))
            {
                Load(sb);
            }
        }

        /// <summary>
        /// Reads in exactly the order Save writes: the target, binary and real vocabularies, the
        /// target id array, the parameter array, then the binary feature count. The model is
        /// rebuilt from these values, so any change to one method must be mirrored in the other.
        /// </summary>
        public void Load(SerializationBuffer sb)
        {
            m_vocabTarget = new Vocab(false);
            m_vocabTarget.LoadBinary(sb);
            m_vocabBinary = new Vocab(false);
            m_vocabBinary.LoadBinary(sb);
            m_vocabReal = new Vocab(false);
            m_vocabReal.LoadBinary(sb);
            m_rgiTgt = sb.ReadIntArray();
            double[] rgdParams = sb.ReadDoubleArray();
            int iBinaryFeats = sb.ReadInt();
            m_model = new MaxEntModel<Event>(new Features(m_rgiTgt.Length), new Generator(m_rgiTgt), rgdParams, iBinaryFeats);
            m_vocabBinary.Lock();
            m_vocabReal.Lock();
            m_vocabTarget.Lock();
        }

        public void Save(string sFilename)
        {
            using (SerializationBuffer sb = new SerializationBuffer(sFilename, FileAccess.Write))
            {
                Save(sb);
            }
        }

        public void Save(SerializationBuffer sb)
        {
            m_vocabTarget.SaveBinary(sb);
            m_vocabBinary.SaveBinary(sb);
            m_vocabReal.SaveBinary(sb);
            sb.WriteIntArray(m_rgiTgt);
            sb.WriteDoubleArray(m_model.Params);
            sb.WriteInt(m_model.BinaryFeats);
        }

        /// <summary>
        /// Logs every parameter per class: binary features at iB * T + iT, then real features after
        /// the whole binary block at B * T + iR * T + iT. Here T is the target vocabulary size and
        /// B the binary vocabulary size.
        /// </summary>
        public void Describe()
        {
            for (int iT = 0; iT < m_vocabTarget.Count; iT++)
            {
                OneVarStats s = new OneVarStats();
                for (int iB = 0; iB < m_vocabBinary.Count; iB++)
                {
                    s.AddItem(m_model.Params[iB * m_vocabTarget.Count + iT]);
                }
                for (int iR = 0; iR < m_vocabReal.Count; iR++)
                {
                    s.AddItem(m_model.Params[iR * m_vocabTarget.Count + iT + m_vocabBinary.Count * m_vocabTarget.Count]);
                }
                Logger.WriteLine("binary features");
                for (int iB = 0; iB < m_vocabBinary.Count; iB++)
                {
                    Logger.WriteLine(
                        "  {0,10:0.000000} y={1,10} x={2}",
                        m_model.Params[iB * m_vocabTarget.Count + iT],
                        m_vocabTarget[iT],
                        m_vocabBinary[iB]);
                }
                Logger.WriteLine("real features");
                for (int iR = 0; iR < m_vocabReal.Count; iR++)
                {
                    Logger.WriteLine(
                        "  {0,10:0.000000} y={1,10} x={2}",
                        m_model.Params[iR * m_vocabTarget.Count + iT + m_vocabBinary.Count * m_vocabTarget.Count],
                        m_vocabTarget[iT],
                        m_vocabReal[iR]);
                }
            }
        }

        /// <summary>
        /// Only reports sizes and the number of nonzero parameters; the model itself is left as it
        /// is.
        /// </summary>
        public void Compact()
        {
            double[] rgdParams = m_model.Params;
            Logger.WriteLine("output count  : {0}", m_vocabTarget.Count);
            Logger.WriteLine("feature count : {0}", m_vocabBinary.Count);
            Logger.WriteLine("param count   : {0}", rgdParams.Length);
            int numParams = 0, iFeats = m_vocabBinary.Count;
            for (int i = 0; i < rgdParams.Length; i++)
            {
                if (rgdParams[i] != 0)
                {
                    numParams++;
                }
            }
            Logger.WriteLine("nonzero params: {0}", numParams);
        }
        #region helper classes

        /// <summary>
        /// One parsed input line: the label id, the weight, binary feature ids, and (feature id,
        /// value) pairs for real features.
        /// </summary>
        public class Event
        {
            public double Weight;
            public int Target;
            public int[] Feats;
            public Pair<int, double>[] RFeats;

            public Event(string sLine, Vocab vTgt, Vocab vBinaryFeats, Vocab vRealFeats)
            {
                // Token 0 is the label and token 1 the weight. double.Parse reads the weight with
                // the current culture and throws if it is not a number, and a line with fewer than
                // two tokens fails on indexing.
                string[] rgs = WhitespaceTokenize.TokenizeToArray(sLine);
                Target = vTgt[rgs[0]];
                Weight = double.Parse(rgs[1]);
                int iB = 0, iR = 0;
                // The first pass only counts each kind of feature so the arrays can be sized
                // exactly; the second pass fills them. For example, "pos 1.0 a b x=0.5" gives two
                // binary ids and one real pair for x with 0.5.
                for (int i = 2; i < rgs.Length; i++)
                {
                    if (rgs[i].IndexOf('=') != -1)
                    {
                        iR++;
                    }
                    else
                    {
                        iB++;
                    }
                }
                Feats = new int[iB];
                RFeats = new Pair<int, double>[iR];
                iB = iR = 0;
                for (int i = 2; i < rgs.Length; i++)
                {
                    if (rgs[i].IndexOf('=') != -1)
                    {
                        RFeats[iR++] = ParseRealFeat(rgs[i], vRealFeats);
                    }
                    else
                    {
                        Feats[iB++] = vBinaryFeats[rgs[i]];
                    }
                }
            }

            Pair<int, double> ParseRealFeat(string s, Vocab vRealFeats)
            {
                // Splits at the first '=', so in "x=1=2" the name is x and "1=2" fails to parse;
                // an empty value such as "x=" also throws.
                int h = s.IndexOf('=');
                return new Pair<int, double>(vRealFeats[s.Substring(0, h)], double.Parse(s.Substring(h + 1)));
            }
        }

        /// <summary>
        /// Maps an event's feature ids to parameter indices for one class as id * class count + y;
        /// ids of -1 are skipped and add no index.
        /// </summary>
        private class Features : IPolychotFeatures<Event>
        {
            protected int m_iTgts;

            public Features(int iTgts)
            {
                m_iTgts = iTgts;
            }

            public IEnumerable<int> BinaryFeatures(Event e, int y, bool fTest)
            {
                foreach (int iFeat in e.Feats)
                {
                    if (iFeat == -1)
                    {
                        continue;
                    }
                    else
                    {
                        yield return iFeat * m_iTgts + y;
                    }
                }
            }

            public IEnumerable<Pair<int, double>> RealFeatures(Event e, int y, bool fTest)
            {
                foreach (Pair<int, double> iFeat in e.RFeats)
                {
                    if (iFeat.First == -1)
                    {
                        continue;
                    }
                    else
                    {
                        // Real features use the same id * class count + y formula and keep their
                        // value.
                        yield return new Pair<int, double>(iFeat.First * m_iTgts + y, iFeat.Second);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the same target id array as candidates for every event, so each event is scored
        /// against all classes in Train's order.
        /// </summary>
        private class Generator : IPolychotGenerator<Event>
        {
            protected int[] m_rgiOut;

            public Generator(int[] rgiOut)
            {
                m_rgiOut = rgiOut;
            }

            #region IPolychotGenerator<Event> Members

            public IEnumerable<int> Candidates(Event e)
            {
                return m_rgiOut;
            }

            #endregion
        }

        #endregion
    }
}
