/*
 * Holds the language-model training and evaluation settings as public fields with defaults, marked
 * Serializable. ToString uses reflection to print every instance field as "name = value", one per
 * line. CheckLegalParam normalizes flags that depend on each other and throws on impossible
 * combinations, so it belongs after all fields are set and before the settings are used. Its main
 * rule is that NGramMinFreq has exactly MaxOrder entries, is non-decreasing, and never prunes
 * unigrams.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace Common.LanguageModeling
{
    [Serializable]
    public class ParamTrainLM
    {
        // preprocess
        public Encoding WbrEncoding = Encoding.Unicode;

        // -------------
        //  General
        // -------------
        // Preprocess
        public int VocabSize;
        public bool LargeVocabBug;
        public int MinVocabFreq;
        public int MaxWordLength;
        public bool VocabUseCultureHeuristic;

        // -------------
        //  Eval
        // -------------
        // Caclculation
        public bool EntropyPruning;
        public bool FastVQ;
        public bool UniformlyFilledVQ;
        public bool DedupPosTags;
        public bool AddSentEnd;
        // Output
        public double OOVPenalty;

        // -------------
        //  Train
        // -------------
        // Count & Prune
        public int MaxOrder = 4;
        /// <summary>
        /// The default length of 4 matches the default MaxOrder. The all-zero defaults contain no
        /// value above 1, so CheckLegalParam switches CountBasedPruning off even though it starts
        /// true.
        /// </summary>
        public int[] NGramMinFreq = new int[4];
        public bool CountBasedPruning = true;
        public bool SkipTags = true;
        public bool PruneEndTransition = true;
        // Calculation
        public double Discount = 0.7;
        public bool RenormBackoff = true;
        public bool NewVQCollection = true;
        public bool UnifyBE = true;
        public int VQSize = 256;

        public override string ToString()
        {
            List<string> strs = new List<string>();
            // GetFields returns only public fields. Static ones are skipped so that only
            // per-instance settings are printed.
            foreach (FieldInfo fi in typeof(ParamTrainLM).GetFields())
            {
                if (fi.IsStatic) continue;
                string str = "";
                // Array entries are joined with spaces, leaving a trailing space after the last
                // value.
                if (fi.FieldType == typeof(int[]))
                {
                    int[] obj = (int[])fi.GetValue(this);
                    str = fi.Name + " = ";
                    for (var i = 0; i < obj.Length; i++)
                        str += obj[i] + " ";
                }
                else if (fi.FieldType == typeof(Encoding))
                {
                    // Encodings print by WebName, so the default Encoding.Unicode appears as
                    // "utf-16".
                    str = string.Format("{0} = {1}", fi.Name, ((Encoding)fi.GetValue(this)).WebName);
                }
                else
                {
                    str = string.Format("{0} = {1}", fi.Name, fi.GetValue(this).ToString());
                }
                strs.Add(str);
            }
            return string.Join(Environment.NewLine, strs.ToArray());
        }

        public bool UseVocabSize
        {
            // Zero, negative values and int.MaxValue all yield false. Only 1 through int.MaxValue
            // - 1 count as a size.
            get { return VocabSize > 0 && VocabSize < int.MaxValue; }
        }

        public void CheckLegalParam()
        {
            // This flag overrides three vocabulary filters with their widest settings before any
            // other check runs.
            if (LargeVocabBug)
            {
                MinVocabFreq = 0;
                MaxWordLength = int.MaxValue;
                VocabUseCultureHeuristic = false;
            }

            if (MaxOrder <= 0)
                throw new Exception(string.Format("Illegal Max NGram Order {0}", MaxOrder));

            // A missing array, or pruning already off, is replaced by all ones of length MaxOrder.
            // For example, MaxOrder 3 gives {1,1,1}, and pruning is left off.
            if (NGramMinFreq == null || NGramMinFreq.Length == 0 || !CountBasedPruning)
            {
                CountBasedPruning = false;
                NGramMinFreq = new int[MaxOrder];
                for (var i = 0; i < MaxOrder; i++)
                    NGramMinFreq[i] = 1;
            }

            if (NGramMinFreq.Length != MaxOrder)
                throw new Exception(string.Format("NGramMinFreq.Length != {0}", MaxOrder));

            bool allOnes = true;
            for (int i = 0; i < MaxOrder; i++)
            {
                // Thresholds must not decrease as order rises. For example, {1,2,1} throws at i =
                // 1 because 1 < 2.
                if (i + 1 < MaxOrder && NGramMinFreq[i + 1] < NGramMinFreq[i])
                    throw new Exception("NGram pruning don't allow holes");

                if (NGramMinFreq[i] > 1)
                    allOnes = false;
            }
            // Just don't do count-based pruning if possible
            if (allOnes)
                CountBasedPruning = false;

            if (NGramMinFreq[0] > 1)
                throw new Exception("We should never prune unigrams!");

            // The bounds are exclusive: 0 and 1 themselves are rejected.
            if (Discount <= 0 || Discount >= 1)
                throw new Exception("Unreasonable Discount parameter");

            // Renormalization survives only if count-based pruning is still on after the
            // adjustments above.
            RenormBackoff = (RenormBackoff && CountBasedPruning);

            // This order matters. A non-positive VQSize clears UniformlyFilledVQ first, so the
            // next line cannot turn FastVQ back on.
            if (VQSize <= 0)
                FastVQ = UniformlyFilledVQ = NewVQCollection = false;
            if (UniformlyFilledVQ) FastVQ = true;
        }
    }
}
