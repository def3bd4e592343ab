//
// OnePhrasePair.cs
//

using System;
using System.Collections.Generic;
using Common.IO;
using Common.Numeric;
using Common.MT.PhrasalDecoder;
using Common.Parallel;
using Common.Text;
using Common.Utils;

namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// Holds one source/target phrase pair with its occurrence counts, its per-alignment, per-POS
    /// and per-orientation counts, four direction-specific probabilities, and optional length and
    /// extra features. A record is built from a single weighted observation, from a ' |||
    /// '-delimited phrase-table line, or by ReadBinary; AggregateMe sums the counts of equal pairs,
    /// and ToFullString writes the line format back out. One instance serves as both the comparer
    /// and a comparable item. Its sKey field picks the ordering used by Compare and CompareTo, so
    /// SetSortingKey must be called on the comparing instance before a sort. Static helpers split '
    /// ||| ' columns and turn probabilities into floored logs for TotalScore.
    /// </summary>
    [Serializable]
    public class OnePhrasePair : IComparer<OnePhrasePair>, IComparable<OnePhrasePair>, IReadWriteBinary, IEquatable<OnePhrasePair>, IDryadSort
    {        

        #region hash
        /// <summary>
        /// Equality is an ordinal comparison of the target-first string iBiPhrase, so only sSrc and
        /// sTgt matter; counts and scores are ignored.
        /// </summary>
        public bool Equals(OnePhrasePair other)
        {
            return iBiPhrase == other.iBiPhrase;
        }

        /// <summary>
        /// Hashes the source-first BiPhrase string; like the iBiPhrase used by Equals, it is built
        /// only from sSrc and sTgt.
        /// </summary>
        public override int GetHashCode()
        {
            string _tHis = BiPhrase;
            return _tHis.GetHashCode();
        }
        #endregion hash

        #region sorting
        /// <summary>
        /// The key is stored on this instance and read by Compare, so it governs sorts that use
        /// this object as comparer and CompareTo calls made on it.
        /// </summary>
        public void SetSortingKey(Object sKeyEnum)
        {
            this.sKey = (EnumSortKey)sKeyEnum;
        }

        /// <summary>
        /// Merges the counts of another record for the same pair into this one. iJoint and each
        /// alignment, POS and orientation count are summed per key, and keys missing here are
        /// copied over. iSource, iTarget, the probabilities and re are not changed. Both objects
        /// need non-null sAlign and sOrient, which the default and two-string constructors do not
        /// create.
        /// </summary>
        public void AggregateMe(Object other)
        {
            OnePhrasePair _tHis = this;
            OnePhrasePair o = (OnePhrasePair)other;

            _tHis.iJoint += o.iJoint;

            foreach (string k in o.sAlign.Keys)
            {
                if (_tHis.sAlign.ContainsKey(k))
                    _tHis.sAlign[k] += o.sAlign[k];
                else
                    _tHis.sAlign[k] = o.sAlign[k];
            }

            foreach (string k in o.sPos.Keys) // the POS tags
            {
                if (_tHis.sPos.ContainsKey(k))
                    _tHis.sPos[k] += o.sPos[k];
                else
                    _tHis.sPos[k] = o.sPos[k];
            }

            foreach (Orientation k in o.sOrient.Keys)
            {
                if (_tHis.sOrient.ContainsKey(k))
                    _tHis.sOrient[k] += o.sOrient[k];
                else
                    _tHis.sOrient[k] = o.sOrient[k];
            }
        }
        #endregion sorting

        #region serialization and persistence

        /// <summary>
        /// Reads one record, in the exact field order WriteBinary uses, into a new object; the
        /// current instance is not touched. An end of stream while reading the first string returns
        /// null, so a caller can read records until null. An end of stream later in the record is
        /// not caught.
        /// </summary>
        public Object ReadBinary(SerializationBuffer sb)
        {
            OnePhrasePair o = new OnePhrasePair();
            try
            {
                o.sSrc = sb.ReadString();
            }
            catch (System.IO.EndOfStreamException)
            {
                return null;
            }

            o.sTgt = sb.ReadString();
            o.iSource = sb.ReadInt();
            o.iTarget = sb.ReadInt();
            o.iJoint = sb.ReadInt();

            // Each dictionary is stored as a count followed by that many key/value pairs; a
            // repeated key keeps its last value.
            Dictionary<string, int> dictAlign = new Dictionary<string, int>();
            int length = sb.ReadInt();

            for (int i = 0; i < length; i++)
            {
                string sKey = sb.ReadString();
                int value = sb.ReadInt();
                dictAlign[sKey] = value;
            }
            o.sAlign = dictAlign;

            dictAlign = new Dictionary<string, int>();
            length = sb.ReadInt();
            for (int i = 0; i < length; i++)
            {
                string sKey = sb.ReadString();
                int value = sb.ReadInt();
                dictAlign[sKey] = value;
            }
            o.sPos = dictAlign;

            Dictionary<Orientation, int> dictOrient = new Dictionary<Orientation, int>();
            length = sb.ReadInt();
            for (int i = 0; i < length; i++)
            {
                // Orientation keys are stored as single bytes, matching the byte cast in
                // WriteBinary.
                Orientation eKey = (Orientation)(Byte)sb.ReadByte();
                int value = sb.ReadInt();
                dictOrient[eKey] = value;
            }
            o.sOrient = dictOrient;
            o.re = sb.ReadString();

            Byte bField = sb.ReadByte();
            o.fPruned = bField > 0 ? true : false;

            EnumSortKey eSortKey = (EnumSortKey)sb.ReadByte();
            o.sKey = eSortKey;

            bField = sb.ReadByte();
            o.fDumpProbs = bField > 0 ? true : false;
            // The five probability values are present only when the flag byte before them is
            // non-zero.
            if (o.fDumpProbs)
            {
                o.dFwdMLE = sb.ReadDouble();
                o.dRevMLE = sb.ReadDouble();
                o.dFwdModel1 = sb.ReadDouble();
                o.dRevModel1 = sb.ReadDouble();
                o.totalProb = sb.ReadFloat();
            }

            // SrcTransLenProb, TgtTransLenProb, AdditionalProbs, rank and fullstring are not part
            // of the binary record, so they keep their defaults here.
            return o;
        }

        /// <summary>
        /// Writes the record field by field; any change to the order or types must be mirrored in
        /// ReadBinary. sAlign, sPos and sOrient must be non-null because their Count is written.
        /// </summary>
        public void WriteBinary(SerializationBuffer sb)
        {

            sb.WriteString(sSrc);
            sb.WriteString(sTgt);
            sb.WriteInt(iSource);
            sb.WriteInt(iTarget);
            sb.WriteInt(iJoint);
            sb.WriteInt(sAlign.Count);

            foreach (KeyValuePair<string, int> kvp in sAlign)
            {
                sb.WriteString(kvp.Key);
                sb.WriteInt(kvp.Value);
            }

            sb.WriteInt(sPos.Count);

            foreach (KeyValuePair<string, int> kvp in sPos)
            {
                sb.WriteString(kvp.Key);
                sb.WriteInt(kvp.Value);
            }

            sb.WriteInt(sOrient.Count);
            foreach (KeyValuePair<Orientation, int> kvp in sOrient)
            {
                byte k = (byte)kvp.Key;
                sb.WriteByte(k);
                sb.WriteInt(kvp.Value);
            }

            sb.WriteString(re);
            byte bField;
            bField = (byte)(this.fPruned ? 1 : 0);
            sb.WriteByte(bField);

            bField = (byte)this.sKey;
            sb.WriteByte(bField);

            // fDumpProbs decides whether the four probabilities and totalProb follow, so records
            // written without it come back with those fields at zero.
            bField = (byte)(this.fDumpProbs ? 1 : 0);
            sb.WriteByte(bField);
            if (fDumpProbs)
            {
                sb.WriteDouble(dFwdMLE);
                sb.WriteDouble(dRevMLE);
                sb.WriteDouble(dFwdModel1);
                sb.WriteDouble(dRevModel1);
                sb.WriteFloat(totalProb);
            }
        }
        #endregion serialization and persistence

        #region phrase fields

        public string sSrc;
        public string sTgt;
        /// <summary>
        /// Source, target and joint occurrence counts; they form the counts column of the text
        /// format and feed the pruning tests in PrunePhraseTable.
        /// </summary>
        public int iSource = 0;
        public int iTarget = 0;
        public int iJoint = 0;
        // how many times the phrase pair is observed as "align" alignments
        public Dictionary<string, int> sAlign;
        /// <summary>
        /// Counts per POS string. Unlike sAlign and sOrient, it is created by default, and
        /// ToFullString prints it only when it has entries.
        /// </summary>
        public Dictionary<string, int> sPos = new Dictionary<string, int>();
        /// <summary>
        /// Counts per orientation; keys are written as their numeric byte values in both the binary
        /// and the text formats.
        /// </summary>
        public Dictionary<Orientation, int> sOrient;
        /// <summary>
        /// Forward and reverse MLE and Model1 scores. The forward ones print first when
        /// DumpParam.Fwd is set, and Reverse swaps each forward value with its reverse one.
        /// </summary>
        public double dFwdMLE;
        public double dRevMLE;
        public double dFwdModel1;
        public double dRevModel1;
        public float totalProb;
        public float SrcTransLenProb;
        public float TgtTransLenProb;
        /// <summary>
        /// When true, ToFullString ends the line with ' X', the marker IsPruned looks for; the
        /// line-parsing constructor resets it to false.
        /// </summary>
        public bool fPruned;
        public bool fDumpProbs;
        public EnumSortKey sKey;
        public byte rank;
        /// <summary>
        /// Kept and printed as an opaque string; the line constructor takes it from the seventh
        /// column.
        /// </summary>
        public string re = "0/0";
        public string fullstring = "";

        /// <summary>
        /// additional features
        /// </summary>
        public float[] AdditionalProbs = new float[0];

        public OnePhrasePair()
        {
        }

        public OnePhrasePair(EnumSortKey k)
        {
            this.sKey = k;
        }

        public OnePhrasePair(string s, string t)
        {
            this.sSrc = s;
            this.sTgt = t;
        }

        /// <summary>
        /// Builds a pair from one weighted observation: the weight becomes iJoint and the count for
        /// the given alignment, the orientation and, if non-empty, the POS tag. iSource and iTarget
        /// stay 0.
        /// </summary>
        public OnePhrasePair(string s, string t, string a, Orientation o, string pos, int weight)
        {
            this.sSrc = s;
            this.sTgt = t;
            this.sAlign = new Dictionary<string, int>();
            sAlign[a] = weight;
            this.sOrient = new Dictionary<Orientation, int>();
            sOrient[o] = weight;
            this.sPos = new Dictionary<string, int>();
            if (!string.IsNullOrEmpty(pos))
                sPos[pos] = weight;
            this.iJoint = weight;
            this.fPruned = false;
        }

        /// <summary>
        /// Parses a line whose ' ||| '-separated columns are source, target, feature scores, the
        /// three counts, alignment counts, orientation counts and re; columns after the seventh are
        /// not read. Empty columns are dropped by the split, so an empty column shifts the ones
        /// after it.
        /// </summary>
        public OnePhrasePair(string line, ParamPhraseExtraction param)
        {
            string[] stringArray0 = line.Split(PhrasePairInfo.s_Delimiter, StringSplitOptions.RemoveEmptyEntries);
            if (stringArray0.Length < 7)
                throw new Exception(string.Format("{0}: ill format", line));

            int idx = 0;
            this.sSrc = stringArray0[idx++].Trim();
            this.sTgt = stringArray0[idx++].Trim();

            // The feature column holds the four probabilities, then two length probabilities when
            // param.UseTranslationLengthFeature is set; any remaining values become
            // AdditionalProbs. For example, six values without the length feature give four
            // probabilities and two additional values.
            string[] stringArray1 = stringArray0[idx++].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (stringArray1.Length < 4)
                throw new Exception(string.Format("{0}: ill format", line));
            this.dFwdMLE = double.Parse(stringArray1[0]);
            this.dRevMLE = double.Parse(stringArray1[1]);
            this.dFwdModel1 = double.Parse(stringArray1[2]);
            this.dRevModel1 = double.Parse(stringArray1[3]);

            int index1 = 4;
            if (param.UseTranslationLengthFeature)
            {
                if (stringArray1.Length < 6) throw new Exception("With trans-length feature, #features should >= 6");
                SrcTransLenProb = float.Parse(stringArray1[4]);
                TgtTransLenProb = float.Parse(stringArray1[5]);
                index1 = 6;
            }
            if (stringArray1.Length > index1)
            {
                AdditionalProbs = new float[stringArray1.Length - index1];
                for (int i = index1; i < stringArray1.Length; i++) AdditionalProbs[i - index1] = float.Parse(stringArray1[i]);
            }

            stringArray1 = stringArray0[idx++].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // The counts column must hold exactly three values: source, target and joint.
            if (stringArray1.Length != 3)
                throw new Exception(string.Format("{0}: ill format", line));
            this.iSource = int.Parse(stringArray1[0]);
            this.iTarget = int.Parse(stringArray1[1]);
            this.iJoint = int.Parse(stringArray1[2]);

            int sum = 0;
            this.sAlign = new Dictionary<string, int>();
            string[] stringArrayAlign = stringArray0[idx++].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Each token is count:key, split at the first colon, so '3:0-1' adds key '0-1' with
            // count 3. A token without a colon, or a key seen twice, throws.
            foreach (string s in stringArrayAlign)
            {
                int i = s.IndexOf(':');
                string k = s.Substring(i + 1);
                int v = int.Parse(s.Substring(0, i));
                sAlign.Add(k, v);
                sum += v;
            }

            sum = 0;
            this.sOrient = new Dictionary<Orientation, int>();
            stringArrayAlign = stringArray0[idx++].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Same count:key layout, except the key is the orientation's number, so '2:1' stores
            // count 2 for orientation value 1.
            foreach (string s in stringArrayAlign)
            {
                int i = s.IndexOf(':');
                Orientation k = (Orientation)(Byte)int.Parse(s.Substring(i + 1));
                int v = int.Parse(s.Substring(0, i));
                sOrient.Add(k, v);
                sum += v;
            }

            // re is the seventh column taken as is; the pair is marked unpruned and given the pair
            // sort key.
            this.re = stringArray0[idx];
            this.fPruned = false;
            this.sKey = EnumSortKey.pair;
        }

        /// <summary>
        /// Returns one 'N' per target word, joined by commas: 3 gives 'N,N,N', and 0 gives an empty
        /// string.
        /// </summary>
        public static string DumbPosTag(int num_target_words)
        {
            string[] stringArrayPos = new string[num_target_words];
            for (int i = 0; i < stringArrayPos.Length; i++)
                stringArrayPos[i] = "N";

            return string.Join(",", stringArrayPos);
        }

        /// <summary>
        /// Counts words as the number of spaces plus one, so 'a b c' gives 3, while a doubled or
        /// leading space adds an extra count; null or empty gives 0.
        /// </summary>
        public static int WordCount(string str)
        {
            if (string.IsNullOrEmpty(str)) return 0; int c = 0; foreach (char _char in str) { if (_char == ' ') { c++; } } return c + 1;
        }

        /// <summary>
        /// Column separator of the phrase-table text format, shared by PhrasePairInfo's split
        /// array, the joined BiPhrase strings and the column helpers.
        /// </summary>
        public static readonly string Div = " ||| ";
        /// <summary>
        /// Probabilities at or below Floor2 map to lnFloor2, which is about ln(1e-300).
        /// </summary>
        private static double Floor2 = 1e-300;
        private static double lnFloor2 = -690.77;

        #endregion phrase fields

        #region sorting

        /// <summary>
        /// Sort the bi-phrases in a decreasing order of strength
        /// </summary>
        /// <param name="a">comparree I</param>
        /// <param name="b">comparree II</param>
        /// <returns></returns>
        public int Compare(OnePhrasePair a, OnePhrasePair b)
        {
            // The numeric cases return -1 for the larger value, so those sorts run in decreasing
            // order, and fall back to an ordinal string order on ties.
            switch (this.sKey)
            {
                // Higher joint count first; equal counts fall back to source-then-target order.
                case EnumSortKey.iJpoint:
                    if (a.iJoint > b.iJoint) return -1;
                    else if (a.iJoint < b.iJoint) return 1;
                    else return string.CompareOrdinal(a.BiPhrase, b.BiPhrase);
                case EnumSortKey.ipair:
                    // Target-first order, which keeps all pairs that share a target phrase next to
                    // each other.
                    return string.CompareOrdinal(a.iBiPhrase, b.iBiPhrase);
                case EnumSortKey.source:
                    return string.CompareOrdinal(a.sSrc, b.sSrc);
                case EnumSortKey.target:
                    return string.CompareOrdinal(a.sTgt, b.sTgt);
                // Appending the divider changes how a target compares with a longer target that
                // starts with it. 'a' becomes 'a ||| ' and 'a b' becomes 'a b ||| '; the space
                // ties and 'b' sorts below '|', so 'a b' now comes before 'a'.
                case EnumSortKey.target_bar:
                    return string.CompareOrdinal(a.sTgt+OnePhrasePair.Div, b.sTgt+OnePhrasePair.Div);
                // Higher totalProb first; ties use source order for totalprob_s and target order
                // for totalprob_t.
                case EnumSortKey.totalprob_s:
                case EnumSortKey.totalprob_t:
                    {
                        double diff = a.totalProb - b.totalProb;
                        if (diff > 0) return -1;
                        else if (diff < 0) return 1;
                        return this.sKey == EnumSortKey.totalprob_s ? string.CompareOrdinal(a.sSrc, b.sSrc) : string.CompareOrdinal(a.sTgt, b.sTgt);
                    }
                // Higher forward MLE first, with ties broken by target.
                case EnumSortKey.p1:
                    {
                        double diff = a.dFwdMLE - b.dFwdMLE;
                        if (diff > 0) return -1;
                        else if (diff < 0) return 1;
                        else return string.CompareOrdinal(a.sTgt, b.sTgt);
                    }
                // Any other key, including pair, sorts by source and then target.
                default:
                    return string.CompareOrdinal(a.BiPhrase, b.BiPhrase);
            }
        }

        /// <summary>
        /// Uses this object's sKey, so items being sorted need the same key for a consistent order.
        /// </summary>
        public int CompareTo(OnePhrasePair other)
        {
            return this.Compare(this, other);
        }

        /// <summary>
        /// Is the phrase pair pruned.
        /// The path for MT extraction usually have their own ways to prune bad candidates.
        /// </summary>
        public static bool IsPruned(string line)
        {
            // Matches the ' X' suffix that ToFullString appends to pruned pairs.
            return line.EndsWith(" X");
        }
        #endregion sorting

        #region features

        public static double LogProb(double p, bool fUseFloor)
        {
            if (fUseFloor) return LogProbwithFloor(p); else return LogProbwithoutFloor(p);
        }

        /// <summary>
        /// Any p up to 1e-300, including zero and negatives, returns the fixed lnFloor2 of -690.77.
        /// </summary>
        public static double LogProbwithFloor(double p)
        {
            return (p > Floor2) ? Math.Log(p) : lnFloor2;
        }

        /// <summary>
        /// Clamps p to at least 1e-300 before taking the log, so zero or negative inputs give about
        /// -690.78 instead of negative infinity or NaN.
        /// </summary>
        public static double LogProbwithoutFloor(double p)
        {
            p = Math.Max(p, 1e-300);
            return Math.Log(p);
        }

        /// <summary>
        /// Number of fixed feature columns: four probabilities, plus two length probabilities when
        /// the length feature is on.
        /// </summary>
        public static int NumFeatures(bool fTransLength)
        {
            return (fTransLength) ? 6 : 4;
        }

        /// <summary>
        /// Weighted sum of log features, in the column order the line constructor reads;
        /// channelWeights must have exactly one weight per feature. The four probabilities use the
        /// floor choice passed in, while length and additional features always use the clamped log.
        /// For example, weights 1,1,1,1 with all four probabilities at 0.5 give 4 × ln 0.5 ≈ -2.77.
        /// </summary>
        public double TotalScore(bool fTransLength, float[] channelWeights, bool fLoadingwithFloor)
        {
            int k = NumFeatures(fTransLength) + AdditionalProbs.Length;
            if (channelWeights.Length != k) throw new Exception("#weights is wrong");
            double sum = channelWeights[0] * LogProb(dFwdMLE, fLoadingwithFloor)
                + channelWeights[1] * LogProb(dRevMLE, fLoadingwithFloor)
                + channelWeights[2] * LogProb(dFwdModel1, fLoadingwithFloor)
                + channelWeights[3] * LogProb(dRevModel1, fLoadingwithFloor);
            int index= 4;
            if (fTransLength)
            {
                sum += channelWeights[index] * LogProbwithoutFloor(SrcTransLenProb)
                     + channelWeights[index + 1] * LogProbwithoutFloor(TgtTransLenProb);
                index += 2;
            }
            for (int i = 0; i < AdditionalProbs.Length; i++) sum += channelWeights[index + i] * LogProbwithoutFloor(AdditionalProbs[i]);
            return sum;
        }

        #endregion features

        #region dump
        /// <summary>
        /// Dumps with a default DumpParam, setting only the length-feature flag.
        /// </summary>
        public string ToFullString(bool fUseTranslationLengthFeature, bool fLoadingwithFloor, float[] channelWeights, ChunkVQ vq)
        {
            DumpParam dump = new DumpParam();
            dump.UseTransLength = fUseTranslationLengthFeature;
            return ToFullString(dump, fLoadingwithFloor, channelWeights, vq);
        }
        /// <summary>
        /// Writes the pair back as a phrase-table line. With channelWeights there is one score
        /// column holding TotalScore. Otherwise each feature gets its own column; the p13 and p24
        /// modes keep only two of the four probabilities, and a non-null vq replaces values with
        /// the integers from vq.ComputeVQ. dump.Fwd decides which side prints first and orders the
        /// counts to match.
        /// </summary>
        public string ToFullString(DumpParam dump, bool fLoadingwithFloor, float[] channelWeights, ChunkVQ vq)
        {
            var eqPrune = dump.EqPrune;
            var fUseTranslationLengthFeature = dump.UseTransLength;
            int k = NumFeatures(fUseTranslationLengthFeature) + AdditionalProbs.Length;
            // k is the number of score columns: one for the combined score, otherwise all
            // features, minus two in the p13 and p24 modes.
            if (channelWeights != null) k = 1;
            else if (eqPrune == equal_wt_pruning.p13 || eqPrune == equal_wt_pruning.p24) k -= 2;

            string[] stringArray = new string[k];

            if (channelWeights != null)
            {
                double p = TotalScore(fUseTranslationLengthFeature, channelWeights, fLoadingwithFloor);
                if (vq == null) stringArray[0] = string.Format("{0:g4}", p);
                else
                {
                    int iVal = vq.ComputeVQ(p);
                    stringArray[0] = iVal.ToString();
                }
            }
            else if (vq == null)
            {
                int iFeature = 0;
                // p24 keeps the reverse MLE and Model1 values, and p13 keeps the forward ones.
                switch (eqPrune)
                {
                    case equal_wt_pruning.p24:
                        stringArray[iFeature++] = string.Format("{0:g4}", dRevMLE);
                        stringArray[iFeature++] = string.Format("{0:g4}", dRevModel1);
                        break;

                    case equal_wt_pruning.p13:
                        stringArray[iFeature++] = string.Format("{0:g4}", dFwdMLE);
                        stringArray[iFeature++] = string.Format("{0:g4}", dFwdModel1);
                        break;

                    case equal_wt_pruning.none:
                    default:
                        // With Fwd unset the line is written from the target side, so the reverse
                        // values take the forward slots.
                        if (dump.Fwd)
                        {
                            stringArray[iFeature++] = string.Format("{0:g4}", dFwdMLE);
                            stringArray[iFeature++] = string.Format("{0:g4}", dRevMLE);
                            stringArray[iFeature++] = string.Format("{0:g4}", dFwdModel1);
                            stringArray[iFeature++] = string.Format("{0:g4}", dRevModel1);
                        }
                        else
                        {
                            stringArray[iFeature++] = string.Format("{0:g4}", dRevMLE);
                            stringArray[iFeature++] = string.Format("{0:g4}", dFwdMLE);
                            stringArray[iFeature++] = string.Format("{0:g4}", dRevModel1);
                            stringArray[iFeature++] = string.Format("{0:g4}", dFwdModel1);
                        }
                        break;
                }
                if (fUseTranslationLengthFeature)
                {
                    stringArray[iFeature++] = string.Format("{0:g4}", SrcTransLenProb);
                    stringArray[iFeature++] = string.Format("{0:g4}", TgtTransLenProb);
                }

                // Additional features follow the probabilities and the length features.
                for (int i = 0; i < AdditionalProbs.Length; i++) stringArray[iFeature + i] = string.Format("{0:g4}", AdditionalProbs[i]);
            }
            else
            {
                //quantizing with pre-trained quantization boundaries.
                double p = LogProb(dump.Fwd ? dFwdMLE : dRevMLE, fLoadingwithFloor);
                // Each quantized column is the log of a feature, taken in the same Fwd-dependent
                // order as the plain branch and mapped to an integer by vq.
                int iVal = vq.ComputeVQ(p);
                stringArray[0] = iVal.ToString();

                p = LogProb(dump.Fwd ? dRevMLE : dFwdMLE, fLoadingwithFloor);
                iVal = vq.ComputeVQ(p);
                stringArray[1] = iVal.ToString();

                p = LogProb(dump.Fwd ? dFwdModel1 : dRevModel1, fLoadingwithFloor);
                iVal = vq.ComputeVQ(p);
                stringArray[2] = iVal.ToString();

                p = LogProb(dump.Fwd ? dRevModel1 : dFwdModel1, fLoadingwithFloor);
                iVal = vq.ComputeVQ(p);
                stringArray[3] = iVal.ToString();

                int iFeature = 4;
                if (fUseTranslationLengthFeature)
                {
                    p = LogProbwithoutFloor(SrcTransLenProb);
                    iVal = vq.ComputeVQ(p);
                    stringArray[iFeature] = iVal.ToString();
                    p = LogProbwithoutFloor(TgtTransLenProb);
                    iVal = vq.ComputeVQ(p);
                    stringArray[iFeature + 1] = iVal.ToString();
                    iFeature += 2;
                }

                for (int i = 0; i < AdditionalProbs.Length; i++)
                {
                    p = LogProbwithoutFloor(AdditionalProbs[i]);
                    iVal = vq.ComputeVQ(p);
                    stringArray[iFeature + i] = iVal.ToString();
                }
            }

            // Builds 'first ||| second ||| scores ||| c1 c2 joint', where c1 belongs to the phrase
            // printed first, e.g. 'a ||| b ||| 0.5 0.5 0.2 0.3 ||| 4 6 2'.
            string stringFull = string.Format("{1}{0}{2}{0}{3}{0}{4} {5} {6}",
                OnePhrasePair.Div,
                dump.Fwd ? this.sSrc : this.sTgt,
                dump.Fwd ? this.sTgt : this.sSrc,
                string.Join(" ", stringArray),
                dump.Fwd ? this.iSource : this.iTarget,
                dump.Fwd ? this.iTarget : this.iSource,
                this.iJoint);

            string strAlign = "";
            // Alignment, orientation and re columns are written only when no equal-weight pruning
            // mode is set. Orientation keys are turned into ints so they print as numbers, the
            // form the line constructor parses back.
            if (eqPrune == equal_wt_pruning.none || eqPrune == 0)
            {
                Dictionary<int, int> dictOrient = new Dictionary<int, int>();
                foreach (Orientation eKey in sOrient.Keys) dictOrient[(Byte)eKey] = sOrient[eKey];
                strAlign = string.Format("{0}{1}{0}{2}{0}{3}",
                    OnePhrasePair.Div, PhraseTableBuilder.CounterToString<string, int>(sAlign),
                    PhraseTableBuilder.CounterToString<int, int>(dictOrient),
                    re);
            }

            stringFull = stringFull + strAlign;

            // POS counts, when present, follow as one more column.
            if (sPos != null && sPos.Count > 0)
            {
                string posStr = PhraseTableBuilder.CounterToString<string, int>(sPos);
                stringFull = stringFull + OnePhrasePair.Div + posStr;
            }

            // The marker goes last so that IsPruned can test the end of the line.
            if (fPruned)
                stringFull += " X";
            return stringFull;
        }

        /// <summary>
        /// Source-first and target-first joined keys; iBiPhrase drives Equals and the ipair sort.
        /// </summary>
        public string BiPhrase { get { return this.sSrc + Div + this.sTgt; } }
        public string iBiPhrase { get { return this.sTgt + Div + this.sSrc; } }

        /// <summary>
        /// Turns the pair into the opposite direction by swapping the phrases, the marginal counts
        /// and each forward probability with its reverse. iJoint stays as it is, and the
        /// alignments, orientations, POS counts and length probabilities are not changed.
        /// </summary>
        public void Reverse()
        {
            // translation prob is changed
            Statics.Swap<string>(ref this.sSrc, ref this.sTgt);

            Statics.Swap<int>(ref this.iSource, ref this.iTarget);
            Statics.Swap<double>(ref this.dFwdMLE, ref this.dRevMLE);
            Statics.Swap<double>(ref this.dFwdModel1, ref this.dRevModel1);
        }
        #endregion dump

        #region phrase processing tools
        /// <summary>
        /// Ordinal search for the next ' ||| ' at or after iStart; returns its start index or -1.
        /// </summary>
        public static int FindDivider(string x, int iStart)
        {
            for (int i = iStart; i + Div.Length <= x.Length; i++)
            {
                if (string.CompareOrdinal(x, i, OnePhrasePair.Div, 0, Div.Length) == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the text up to the second divider, so 'a ||| b ||| c' gives 'a ||| b'. With only
        /// one divider the whole string is returned, and with none the input itself.
        /// </summary>
        public static string FirstTwoColumns(string x)
        {
            int iEndOfFirst = OnePhrasePair.FindDivider(x, 0);
            if (iEndOfFirst < 0) return x;
            int iEndOfSecond = OnePhrasePair.FindDivider(x, iEndOfFirst + OnePhrasePair.Div.Length);
            if (iEndOfSecond < 0) iEndOfSecond = x.Length;
            return x.Substring(0, iEndOfSecond);
        }

        /// <summary>
        /// Returns the text before the first divider, or the whole string when there is none; 'a
        /// ||| b' gives 'a'.
        /// </summary>
        public static string FirstColumn(string x)
        {
            int iEndOfFirst = OnePhrasePair.FindDivider(x, 0);
            if (iEndOfFirst < 0) iEndOfFirst = x.Length;
            string Src = x.Substring(0, iEndOfFirst);
            return Src;
        }

        /// <summary>
        /// Returns the text between the first and second dividers, so 'a ||| b ||| c' gives 'b'.
        /// With no second divider it runs to the end, and with no divider at all the whole input is
        /// returned.
        /// </summary>
        public static string SecondColumn(string x)
        {
            int iEndOfFirst = OnePhrasePair.FindDivider(x, 0);
            if (iEndOfFirst < 0) return x;
            int iEndOfSecond = OnePhrasePair.FindDivider(x, iEndOfFirst + OnePhrasePair.Div.Length);
            if (iEndOfSecond < 0) iEndOfSecond = x.Length;
            string Target = x.Substring(iEndOfFirst + OnePhrasePair.Div.Length, iEndOfSecond - iEndOfFirst - OnePhrasePair.Div.Length);
            return Target;
        }
        #endregion phrase processing tools
    }
}
