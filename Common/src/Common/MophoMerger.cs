/*
 * Merges phrase-table entries whose phrase differs only by English inflection, giving each the
 * summed first score of its group. The constructor loads a word-to-stem dictionary from a
 * slash-separated file. mergeEntries then makes two passes over the same list. The first pass
 * groups entries by stemmed phrase and adds up the first score per group. The second pass rebuilds
 * each entry with that group total in place of its own first score. Both steps read paths,
 * encodings and separators from the shared GV instance.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelviNex
{
    class MophoMerger
    {       
        /// <summary>
        /// Settings holder read for the data path, stemmer file name, encodings, field separators
        /// and the alignment-append switch.
        /// </summary>
        GV gv;

        /// <summary>
        /// Maps each lowercased variant word to the first form on its stemmer line; stays empty
        /// when the stemmer file is missing, so mergeEntries then groups only by lowercased words.
        /// </summary>
        public IDictionary<string, string> stemmerDic = new Dictionary<string, string>();        

        public MophoMerger(GV _gv)
        {
            gv = _gv; 

            // load stemmer, which is used for english morphological normalization
            LoadStemmer();
        }

        void LoadStemmer()
        {
            string inputFile = Path.Combine(gv.ExtractorDataPath, gv.fnStemmer);
            // A missing stemmer file is only reported on the error stream; construction still
            // succeeds and merging runs with an empty dictionary.
            if (!File.Exists(inputFile))
            {
                Console.Error.WriteLine("\tWarning: Did not load stemmer file {0} !", inputFile);
                return;
            }
            StreamReader reader = new StreamReader(inputFile, FileEncoding.GetFileEncoding(inputFile, gv.defaultEncoding));
            while (!reader.EndOfStream)
            {
                string line = reader.ReadLine();
                line = line.Trim();
                line = line.ToLower();
                // Each line lists the stem first and its variants after it, for example
                // "run/runs/running" maps runs and running to run; a line without a slash adds
                // nothing.
                string[] items = line.Split('/');
                if (items.Length > 1)
                {
                    foreach (string item in items)
                    {
                        // A variant spelled like the stem of its own line is skipped, so that line
                        // never maps the stem to itself.
                        if (item != items[0])
                        {
                            // When several lines name the same variant, the first line read wins
                            // and later ones are ignored.
                            if (!stemmerDic.ContainsKey(item.ToLower()))
                            {
                                stemmerDic.Add(item.ToLower(), items[0]);
                            }
                        }
                    }
                }
            }
            reader.Close();
        }

        // To merge the items in the input list into one item
        public List<string> mergeEntries(List<string> entries)
        {
            // A single entry has nothing to merge with, so the list is returned as is, without
            // parsing, filtering or reformatting.
            if (entries.Count == 1)
            {
                return entries;
            }

            IDictionary<string, float[]> phrasePairScore = new Dictionary<string, float[]>(entries.Count);   // stemmed English PhrasePair -> <p(f|e_stem), p(e)/p(e_stem), p(e_stem), p(e_stem|f)>
            IDictionary<string, string> phrasePairToStemPhrasePair = new Dictionary<string, string>(entries.Count);   // PhrasePair -> stemmed PhrasePair

            // first loop, to count the sum of p(f|e_stem) for each stemmed PhrasePair
            for (int i = 0; i < entries.Count; i++)
            {
                string entry = entries[i];
                // An entry needs at least three fields: a leading field, the phrase field with an
                // optional alignment part after wordAlignInfoSeparater, and the space-separated
                // scores; shorter entries are dropped by both loops.
                string[] segmentsFromEntry = entry.Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.RemoveEmptyEntries);
                if (segmentsFromEntry.Length >= 3)
                {
                    string[] phrasePairSegments = segmentsFromEntry[1].Split(new string[] { gv.wordAlignInfoSeparater }, StringSplitOptions.RemoveEmptyEntries);
                    // using stem
                    string PhrPairSource = phrasePairSegments[0];
                    string[] PhrPairSourceWords = PhrPairSource.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    string PhrPairStemSource = "";
                    // The group key is built word by word, replacing known variants by their stem
                    // and lowercasing the rest; it starts with a space, which does not matter
                    // because every key is built the same way.
                    foreach (string sWord in PhrPairSourceWords)
                    {
                        if (stemmerDic.ContainsKey(sWord.ToLower()))
                        {
                            PhrPairStemSource = PhrPairStemSource + " " + stemmerDic[sWord.ToLower()];
                        }
                        else
                        {
                            PhrPairStemSource = PhrPairStemSource + " " + sWord.ToLower();
                        }
                    }

                    // Only the entry that opens a group must have four parsable scores; later
                    // entries only add their first score. Example: phrases "runs" and "Running"
                    // with first scores 0.2 and 0.3 share the key " run", whose first slot becomes
                    // 0.5.
                    if (phrasePairScore.ContainsKey(PhrPairStemSource))
                    {
                        string[] tmpScores = segmentsFromEntry[2].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                        phrasePairScore[PhrPairStemSource][0] += float.Parse(tmpScores[0]);
                    }
                    else
                    {
                        string[] scores = segmentsFromEntry[2].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                        // An entry that would open a group but has fewer than four scores, or
                        // scores that fail to parse, gets no mapping, so the second loop drops it.
                        if (scores.Length < 4)
                        {
                            continue;
                        }
                        try
                        {
                            phrasePairScore[PhrPairStemSource] = new float[] { 
						float.Parse(scores[0]), 	// p(f|e_stem)
						float.Parse(scores[1]),		// p(e)/p(e_stem)
						float.Parse(scores[2]),		// p(e_stem)
						float.Parse(scores[3])		// p(e_stem|f)
					};
                        }
                        catch
                        {
                            continue;
                        }
                    }

                    // Keyed by the unstemmed phrase text so the second loop can find each entry's
                    // group; entries with the same phrase text share one mapping.
                    phrasePairToStemPhrasePair[phrasePairSegments[0]] = PhrPairStemSource;
                }
            }
            // Second loop, to merge the items
            List<string> result = new List<string>(entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                string entry = entries[i];
                string[] segmentsFromEntry = entry.Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.RemoveEmptyEntries);
                if (segmentsFromEntry.Length >= 3)
                {
                    string[] phrasePairSegments = segmentsFromEntry[1].Split(new string[] { gv.wordAlignInfoSeparater }, StringSplitOptions.RemoveEmptyEntries);
                    string[] scores = segmentsFromEntry[2].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    if (scores.Length < 4)
                    {
                        continue;
                    }
                    // Entries left unmapped by the first loop are left out of the result, so the
                    // output can be shorter than the input.
                    if (!phrasePairToStemPhrasePair.ContainsKey(phrasePairSegments[0]))
                    {
                        continue;
                    }
                    // The rebuilt entry keeps the leading field and the phrase. It keeps the
                    // alignment part only when To_Append_AlignInfo is set and the entry has one.
                    string resultEntry = segmentsFromEntry[0] + gv.PhraseSeperator + phrasePairSegments[0];
                    if (gv.To_Append_AlignInfo && phrasePairSegments.Length > 1)
                    {
                        resultEntry = resultEntry + gv.wordAlignInfoSeparater + phrasePairSegments[1];
                    }

                    resultEntry = resultEntry + gv.PhraseSeperator;
                    // The group total replaces the entry's own first score and is printed with
                    // eight decimals, for example 0.50000000; the remaining scores, including any
                    // past the fourth, are copied as text.
                    resultEntry = resultEntry + string.Format("{0:F8}", phrasePairScore[phrasePairToStemPhrasePair[phrasePairSegments[0]]][0]);
                    resultEntry = resultEntry + " " + scores[1] + " " + scores[2] + " " + scores[3];
                    for (int j = 4; j < scores.Length; j++)
                    {
                        resultEntry = resultEntry + " " + scores[j];
                    }
                    result.Add(resultEntry);
                }
            }
            return result;
        }
    }
}
