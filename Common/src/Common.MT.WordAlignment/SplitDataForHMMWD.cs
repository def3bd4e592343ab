/*
 * Splits a corpus of sentence pairs, written as integer word ids, into NumParts pairs of files: a
 * 'fore' file with source then target, and a 'back' file with the two sides swapped. Without
 * scoring, pairs go to the parts in consecutive blocks. With scoring, each pair gets a log score
 * from a Model One table and pairs are ranked best first. The top fraction is copied to every
 * part, the middle is dealt round-robin and the bottom fraction is dropped. Reading is lazy, so
 * the corpus file is read again each time the pair sequence is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.MachineLearning;
using Common.Utils;
using Common.MT.WordAlignment;
using Common.IO;
using System.IO;

namespace Common.MT.WordAlignment
{
    public class SplitDataForHMMWD
    {
        private BinTTableReader ttable;
        private string m_CorpusFN;
        private int m_NumOfSents;

        private double m_topConfidence;
        private double m_lowConfidence;
        private bool m_Score;

        public SplitDataForHMMWD()
        {
        }

        /// <summary>
        /// The two percentages are fractions of the pair count (0.1 means 10%) and are read only
        /// when Score is true; the method returns true.
        /// </summary>
        public bool DoSplit(string CorpusFN, string CorpusOutPath, int NumParts, string ModelOneFN, double HighConfidencePercenatge,
            double LowConfidencePercentage, bool Score )
        {

            m_Score = Score;

            m_CorpusFN = CorpusFN;
            m_NumOfSents = 0;

            m_topConfidence = HighConfidencePercenatge;
            m_lowConfidence = LowConfidencePercentage;

            IEnumerable<SentPair> sentpairs = SentPairs();
            IEnumerable<SentPair> sorted = sentpairs;
            if (m_Score)
            {
                // The table must be loaded before the lazy sequence is enumerated, because reading
                // each pair scores it with this table.
                ttable = new BinTTableReader(ModelOneFN);
                sorted =  sentpairs.OrderByDescending(n => n.score);
            }

            List<StreamWriter> foreWriters = new List<StreamWriter>();
            List<StreamWriter> backWriters = new List<StreamWriter>();
            for (int i = 0; i < NumParts; i++)
            {
                string foreFN = Path.Combine(CorpusOutPath, "fore." + i.ToString() + ".corpus");
                string backFN = Path.Combine(CorpusOutPath, "back." + i.ToString() + ".corpus");

                StreamWriter sw = new StreamWriter(foreFN, false, Encoding.ASCII);
                StreamWriter sw2 = new StreamWriter(backFN, false, Encoding.ASCII);
                foreWriters.Add(sw);
                backWriters.Add(sw2);
            }

            // This pass counts the pairs and, because it drives the reader, also sets
            // m_NumOfSents, which modNumber depends on; the loop below reads the file again.
            int idx = 0;
            foreach (var sp in sorted)
            {
                idx++;
            }
            int sentidx = 0;
            int arrayidx = 0;
            // Block size for the unscored split; the last part also takes the remainder, so 10
            // pairs over 3 parts gives blocks of 3, 3 and 4.
            int modNumber = m_NumOfSents / NumParts;
            foreach (var sp in sorted)
            {
                if (m_Score)
                {
                    // With 100 pairs, top 0.1 and low 0.2, ranks 0-9 go to every part, ranks 10-79
                    // are dealt round-robin, and ranks 80-99 are written nowhere.
                    if (sentidx < m_topConfidence * idx)
                    {
                        foreach (StreamWriter sw in foreWriters)
                        {
                            WriteSentPair(sw, sp, true);
                        }
                        foreach (StreamWriter sw in backWriters)
                        {
                            WriteSentPair(sw, sp, false);
                        }
                        sentidx++;
                        continue;
                    }
                    else
                    {
                        if (sentidx < (1 - m_lowConfidence) * idx)
                        {
                            WriteSentPair(foreWriters[arrayidx], sp, true);
                            WriteSentPair(backWriters[arrayidx], sp, false);
                            arrayidx++;
                            if (arrayidx == NumParts) arrayidx = 0;
                        }
                        sentidx++;
                    }
                }
                else
                {

                    WriteSentPair(foreWriters[arrayidx], sp, true);
                    WriteSentPair(backWriters[arrayidx], sp, false);
                    sentidx++;
                    // When a block is full the next part is used, except at the last part, whose
                    // counter keeps growing so that it takes all remaining pairs.
                    if (sentidx >= modNumber)
                    {
                        if (arrayidx < (NumParts-1))
                        {
                            arrayidx++;
                            sentidx = 0;
                        }
                    }
                }
            }

            foreach (StreamWriter sw in foreWriters)
            {
                sw.Close();
            }
            foreach (StreamWriter sw in backWriters)
            {
                sw.Close();
            }

            return true;
        }

        /// <summary>
        /// The score is the log of the product, over target words, of the table probabilities
        /// summed over every source word. An empty target side gives log 1 = 0, and a target word
        /// with zero total probability makes the score negative infinity, which ranks the pair
        /// last.
        /// </summary>
        private void ScoreSentence(SentPair sp)
        {
            
            double score = 1.0;
            foreach (int tgt in sp.Target)
            {
                double lexicalScore = 0.0;
                foreach (int src in sp.Source)
                {
                    lexicalScore += ttable.getProb(src, tgt);
                }
                score *= lexicalScore;
            }

            sp.score = Math.Log(score);
        }

        
        /// <summary>
        /// Each record is one skipped line, consumed by the while test, followed by a source line
        /// and a target line; WriteSentPair writes the same three-line layout with '1' as the first
        /// line.
        /// </summary>
        private IEnumerable<SentPair> SentPairs()
        {
            using (StreamReader sr = new StreamReader(new FileStream(m_CorpusFN, FileMode.Open, FileAccess.Read)))
            {
                SentPair sp;
                while (sr.ReadLine() != null)
                {
                    sp = new SentPair();
                    ReadSentPair(sr, sp);
                    m_NumOfSents++;
                    yield return sp;
                }
            }
        }

        static readonly char[] m_spaces = new char[] { ' ', '\t', '\r', '\n' };

        private void ReadSentPair(StreamReader sr, SentPair sp)
        {
            string line = sr.ReadLine();
            // Tokens are split on whitespace, and each must parse as an int.
            var bits = line.Split(m_spaces, StringSplitOptions.RemoveEmptyEntries);
            foreach (var bit in bits)
            {
                sp.Source.Add(int.Parse(bit));
            }
            line = sr.ReadLine();
            bits = line.Split(m_spaces, StringSplitOptions.RemoveEmptyEntries);
            foreach (var bit in bits)
            {
                sp.Target.Add(int.Parse(bit));
            }
            if (m_Score)
            {
                ScoreSentence(sp);
            }
        }

        /// <summary>
        /// Writes one record: a '1' line, then source before target for fore files or target before
        /// source for back files, with a space after each id.
        /// </summary>
        private void WriteSentPair(StreamWriter sw, SentPair sp, bool bFore)
        {
            sw.WriteLine("1");
            if (bFore)
            {
                foreach (int wd in sp.Source)
                {
                    sw.Write("{0} ", wd.ToString());
                }
                
                sw.WriteLine();
                foreach (int wd in sp.Target)
                {
                    sw.Write("{0} ", wd.ToString());
                }

                sw.WriteLine();
            }
            else
            {
                foreach (int wd in sp.Target)
                {
                    sw.Write("{0} ", wd.ToString());
                }

                sw.WriteLine();
                foreach (int wd in sp.Source)
                {
                    sw.Write("{0} ", wd.ToString());
                }

                sw.WriteLine();
            }
        }
    }

    /// <summary>
    /// One sentence pair as word-id lists plus its log score, which stays 0 when scoring is off.
    /// </summary>
    class SentPair
    {
        public List<int> Source;
        public List<int> Target;
        public double score;

        public SentPair()
        {
            this.Source = new List<int>();
            this.Target = new List<int>();
            score = 0.0;
        }
    }
}
