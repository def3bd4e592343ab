/*
 * Rewrites a phrase table for a different segmentation of its source side. Two line-aligned
 * dictionary files are read into a map from each lowercased line of one file to the set of
 * differing lines of the other. Each phrase-table line whose source is a key is re-emitted once
 * per mapped source, with the same target. The pairs are gathered in a SimplePhraseTableStorage
 * sorted by source and then target, where a repeated pair is merged into the existing entry. The
 * sorted table is written out at the end. Feature merging works on plain numbers, or on codebook
 * indices when a VQ codebook is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Common.IO;
using Common.Numeric;
using Common.Text;
using Common.Collections;

namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// Key type for the sorted storage, ordered by Source first and then Target. CompareTo is an
    /// explicit interface implementation, which the default comparer used by SortedDictionary still
    /// picks up.
    /// </summary>
    public class SimplePhrasePair : IComparable<SimplePhrasePair>
    {
        public string Source;
        public string Target;

        int IComparable<SimplePhrasePair>.CompareTo(SimplePhrasePair other)
        {
            int compareResult = Source.CompareTo(other.Source);
            if (compareResult == 0)
                compareResult = Target.CompareTo(other.Target);// break tie
            return compareResult;
        }

        public bool Equals(SimplePhrasePair obj)
        {
            return (Source.Equals(obj.Source)) && (Target.Equals(obj.Target));
        }

        public SimplePhrasePair(string src, string tgt)
        {
            Source = src;
            Target = tgt;
        }
    }

    class SimplePhraseTableStorage
    {
        internal class SimplePhraseTableEntry
        {
            public string Features;
            public string AdditionalInfo;

            public SimplePhraseTableEntry(string features, string additionalInfo)
            {
                Features = features;
                AdditionalInfo = additionalInfo;
            }

            /// <summary>
            /// Combines a repeated pair's feature vector into this entry. The value at index 1 is
            /// summed in the log domain via LogAdd, and every other position keeps the larger of
            /// the two values. Vectors of different lengths throw a FormatException. AdditionalInfo
            /// is not touched, so the extra fields from the first occurrence are kept.
            /// </summary>
            public void MergeEntry(string features, SimpleVQ vqCB)
            {
                string[] featuresBefore = Features.Split(feature_sep, StringSplitOptions.RemoveEmptyEntries);
                string[] featuresAfter = features.Split(feature_sep, StringSplitOptions.RemoveEmptyEntries);

                if (featuresBefore.Length != featuresAfter.Length)
                {
                    throw new FormatException("The size of feature vectors are different " + Features + " <-> " + features);
                }

                // With a codebook, the features are integer codebook indices. Index 1 is decoded
                // to its value, log-added, then quantized back with ComputeVQ. The other positions
                // take the larger index, not the larger decoded value.
                if (vqCB != null)
                {
                    int[] featuresBeforeInt = Array.ConvertAll(featuresBefore, x => int.Parse(x));
                    int[] featuresAfterInt = Array.ConvertAll(featuresAfter, x => int.Parse(x));

                    for (int i = 0; i < featuresBeforeInt.Length; ++i)
                    {
                        if (i == 1)// translation probability.
                        {
                            double originalValBefore = vqCB.CODEBOOK[featuresBeforeInt[i]];
                            double originalValAfter = vqCB.CODEBOOK[featuresAfterInt[i]];

                            double resultVal = m_logAddTable.LogAdd(originalValBefore, originalValAfter);

                            featuresBeforeInt[i] = vqCB.ComputeVQ(resultVal);
                        }
                        else
                        {
                            featuresBeforeInt[i] = Math.Max(featuresBeforeInt[i], featuresAfterInt[i]);// put the max. 
                        }
                    }

                    Features = string.Join(" ", featuresBeforeInt);
                }
                else// no VQ
                {
                    // Example without a codebook: "0.1 -2.3 0.5" merged with "0.2 -1.6 0.4" gives
                    // "0.2 x 0.5", where x is LogAdd(-2.3, -1.6).
                    double[] featuresBeforeDouble = Array.ConvertAll(featuresBefore, x => double.Parse(x));
                    double[] featuresAfterDouble = Array.ConvertAll(featuresAfter, x => double.Parse(x));

                    for (int i = 0; i < featuresBeforeDouble.Length; ++i)
                    {
                        if (i == 1)// translation probability.
                        {
                            double originalValBefore = featuresBeforeDouble[i];
                            double originalValAfter = featuresAfterDouble[i];

                            double resultVal = m_logAddTable.LogAdd(originalValBefore, originalValAfter);

                            featuresBeforeDouble[i] = resultVal;
                        }
                        else
                        {
                            featuresBeforeDouble[i] = Math.Max(featuresBeforeDouble[i], featuresAfterDouble[i]);// put the max. 
                        }
                    }

                    // The merged vector is rejoined with single spaces, while an entry that was
                    // never merged keeps its original text.
                    Features = string.Join(" ", featuresBeforeDouble);
                }
            }

            private static char[] feature_sep = { ' ', '\t' };
            static LogAddTable m_logAddTable = new LogAddTable();// log-add table for log-domain summation
        }

        /// <summary>
        /// Null when no codebook file name is given, which selects the plain-number merge.
        /// </summary>
        private SimpleVQ m_vqCodeBook;
        /// <summary>
        /// Sorted by SimplePhrasePair, so the output is ordered by source and then target, and
        /// pairs that compare equal share one entry.
        /// </summary>
        public SortedDictionary<SimplePhrasePair, SimplePhraseTableEntry> OrderedStorage = new SortedDictionary<SimplePhrasePair, SimplePhraseTableEntry>();

        /// <summary> Simple Phrase Table Storage. </summary>
        /// <param name="vqCodebook">Filename of VQ code book.</param>
        public SimplePhraseTableStorage(string vqCodebook)
        {
            if (!string.IsNullOrEmpty(vqCodebook))
            {
                m_vqCodeBook = new SimpleVQ();
                m_vqCodeBook.ReadCodebook(vqCodebook);
            }
        }
        /// <summary>
        /// Append a new phrase entry from the <paramref name="phrasePair"/>. 
        /// </summary>
        public void AppendPhrase(SimplePhrasePair phrasePair, string features, string additionalInfo)
        {
            SimplePhraseTableEntry phraseTableEntry;
            // The first occurrence stores its features and extra fields as given. Later
            // occurrences only merge their features.
            if (!OrderedStorage.TryGetValue(phrasePair, out phraseTableEntry))
            {
                OrderedStorage.Add(phrasePair, new SimplePhraseTableEntry(features, additionalInfo));
            }
            else
            {
                phraseTableEntry.MergeEntry(features, m_vqCodeBook);
            }
        }
    }// end class

    /// <summary>
    /// Expander for existing phrase table for different tokenization schema. 
    /// </summary>
    public static class PhraseTableExpanderForDiffSegmentations
    {
        /// <summary>
        /// Expand existing <paramref name="textPhraseTableIn"/> to another phrase table 
        /// for different tokenization according to the existing dictionary files.
        /// </summary>
        public static void ExpandPhraseTable(string textPhraseTableIn,
                                             string textPhraseTableOut,
                                             string dict_untokenized,
                                             string dict_tokenized,
                                             string vqCodeBook,
                                             Encoding outputEncoding)
        {
            // Note the argument order: lines of the dict_tokenized file become the keys, and the
            // matching lines of dict_untokenized become the values.
            Dictionary<string, HashSet<string>> StringDict
                = ReadDictionary(new StreamReader(dict_tokenized), new StreamReader(dict_untokenized));

            SimplePhraseTableStorage phraseTableStorage = new SimplePhraseTableStorage(vqCodeBook);

            // process phrase table input, and update phraseTableStoage.

            StreamWriter phraseTableWriter = GZHelper.OpenWriterMaybeGZ(textPhraseTableOut, outputEncoding);
            HashSet<string> tgt4bestSrc;

            using (StreamReader textPhraseTableIn_enc = GZHelper.OpenReaderMaybeGZDetectEncoding(textPhraseTableIn, Encoding.UTF8))
            {
                string line;

                // read from moses phrase table:
                // ! 自豪 ||| エクスポート ||| 0.154202358 0.171379430 0.272453791 0.353592428 2.718 ||| ||| 2241 5001 240 ||| 4-4 2-0 4-2 3-1 ||| 83 212597 147086
                while ((line = textPhraseTableIn_enc.ReadLine()) != null)
                {
                    // The split yields at most four fields, and the fourth keeps the rest of the
                    // line with any further delimiters, so trailing fields pass through unchanged.
                    // A line with fewer than three fields stops the whole run with a
                    // FormatException.
                    string[] splitByDelimiter = line.Split(m_ExpandPhraseTableDelimiter, 4, StringSplitOptions.RemoveEmptyEntries);
                    if (splitByDelimiter.Length < 3)
                        throw new FormatException("Bad phrase table line : " + line);

                    splitByDelimiter = Array.ConvertAll(splitByDelimiter, x => x.Trim());// trim every element.

                    // write to phrase table with different segmentation.
                    if (StringDict.TryGetValue(splitByDelimiter[0], out tgt4bestSrc))
                    {
                        // The lookup is exact and the dictionary keys are lowercased. Lines whose
                        // source is not a key are not written at all. Each mapped source yields
                        // its own pair, with the same target, features and remainder.
                        for (int iTargetIndex = 0; iTargetIndex < tgt4bestSrc.Count; ++iTargetIndex)
                        {
                            phraseTableStorage.AppendPhrase(new SimplePhrasePair(tgt4bestSrc.ElementAt(iTargetIndex), splitByDelimiter[1]),
                                                            splitByDelimiter[2],
                                                            splitByDelimiter.Length > 3 ? splitByDelimiter[3] : "");
                        }
                    }
                }
            }// using textPhraseTableIn's encoding StreamReader.

            // write serialized phrase table.
            foreach (var tgt in phraseTableStorage.OrderedStorage)
            {
                // For the sample line shown above, the remainder field begins with the empty field
                // and its delimiter, so writing it after the last "|||" restores the original
                // field layout.
                phraseTableWriter.WriteLine("{0} ||| {1} ||| {2} ||| {3}", tgt.Key.Source, tgt.Key.Target, tgt.Value.Features, tgt.Value.AdditionalInfo);
            }

            phraseTableWriter.Close();
        }// end method

        /// <summary>
        /// Read target-side dictionary on a <paramref name="source"/>-side whitespace token.
        /// </summary>
        private static Dictionary<string, HashSet<string>> ReadDictionary(TextReader source, TextReader target)
        {
            // Pairs lines by position and stops at the end of the shorter reader.
            Dictionary<string, HashSet<string>> dictOut = new Dictionary<string, HashSet<string>>();

            string sstoken, tstoken;
            while ((sstoken = source.ReadLine()) != null && (tstoken = target.ReadLine()) != null)
            {
                sstoken = sstoken.ToLower();
                tstoken = tstoken.ToLower();

                // Both sides are lowercased, and a pair that is identical after lowercasing is
                // skipped, so a key exists only for lines that differ. Duplicate values for one
                // key collapse in the HashSet.
                if (!sstoken.Equals(tstoken))
                {
                    HashSet<string> tgtseg;
                    if (dictOut.TryGetValue(sstoken, out tgtseg))
                    {
                        tgtseg.Add(tstoken);
                    }
                    else
                    {
                        tgtseg = new HashSet<string>() { tstoken };
                        dictOut.Add(sstoken, tgtseg);
                    }
                }
            }

            return dictOut;
        }

        /// <summary>
        /// Splits on the literal three-character string "|||", not on single bars.
        /// </summary>
        private static string[] m_ExpandPhraseTableDelimiter = { "|||" };
    }
}
