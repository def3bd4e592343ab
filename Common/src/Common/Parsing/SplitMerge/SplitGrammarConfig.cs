/*
 * Reads a tab-separated config whose lines give a grammar type, a file and a pruning threshold,
 * and loads one coarse grammar followed by a chain of fine grammars. Each fine grammar is built
 * from the grammar loaded on the line before it, so lines must appear in order of application with
 * COARSE first. Lines whose first field starts with neither keyword are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Common.Utils;
using Common.IO;

namespace Common.Parsing.SplitMerge
{
    public class SplitGrammarConfig
    {
        MLEGrammar m_coarseGrammar;
        Double m_dCoarseThreshold;
        List<SparseSplitGrammar> m_lFineGrammars = new List<SparseSplitGrammar>();
        List<Double> m_ldThresholds = new List<Double>();

        public SplitGrammarConfig(String Config)
        {
            IBinaryGrammar latest = null;

            foreach (String s in FileEnum.GetLines(Config))
            {
                String[] rgsSpl = s.Split(new String[] { "\t" }, StringSplitOptions.RemoveEmptyEntries);
                if (rgsSpl.Length == 0)
                    continue;
                
                try
                {
                    if (rgsSpl[0].StartsWith("COARSE"))
                    {
                        Logger.WriteLine("Coarse:\t {0} ({1})", rgsSpl[1], rgsSpl[2]);
                        // File names are resolved against the config file's directory, and
                        // thresholds are stored negated, so 10 becomes -10.
                        m_coarseGrammar = new MLEGrammar(Path.Combine(Path.GetDirectoryName(Config), rgsSpl[1]), true);
                        m_dCoarseThreshold = -1 * Double.Parse(rgsSpl[2]);
                        latest = m_coarseGrammar;
                    }
                    else if (rgsSpl[0].StartsWith("FINE"))
                    {
                        Logger.WriteLine("Fine:\t {0} ({1})", rgsSpl[1], rgsSpl[2]);
                        if (latest == null)
                            throw new Exception("Coarse grammar needs to come first. Please list fine grammars in order of application");

                        SparseSplitGrammar ssg = new SparseSplitGrammar(Path.Combine(Path.GetDirectoryName(Config), rgsSpl[1]), latest);
                        m_lFineGrammars.Add(ssg);
                        m_ldThresholds.Add(-1 * Double.Parse(rgsSpl[2]));

                        latest = ssg;
                    }
                }
                catch (Exception ex)
                {
                    // Missing fields or unreadable files are logged together with the expected
                    // layout and then rethrown.
                    Logger.WriteLine("Error in config file {0}", ex.Message);
                    Logger.WriteLine("Expecting: GRAMMAR_TYPE \t FILE_NAME \t THRESHOLD");
                    throw;
                }
            }
        }

        public MLEGrammar Coarse
        {
            get { return m_coarseGrammar; }
        }

        public Double CoarseThreshold
        {
            get { return m_dCoarseThreshold; }
        }

        /// <summary>
        /// Both arrays are new copies on each access and follow the order of the FINE lines, so
        /// index i of one matches index i of the other.
        /// </summary>
        public SparseSplitGrammar[] FineArray
        {
            get { return m_lFineGrammars.ToArray(); }
        }

        public Double[] FineThresholds
        {
            get { return m_ldThresholds.ToArray(); }
        }
    }
}
