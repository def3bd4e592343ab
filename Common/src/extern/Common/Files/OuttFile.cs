/*
 * Reads and writes text files of translation records, where each block ends at a line of ten or
 * more '=' characters. Load and GetOuttBlocks both use ReadOneBlock to gather one block's lines
 * and ParseBlockIntoTranslation to split them into input, references, output and its structure
 * line. Load keeps the results in a list that the ICollection members expose, while GetOuttBlocks
 * yields them one at a time. Save writes each stored record through WriteTranslation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using Common.Utils;

namespace Common.Files
{
    /// <summary>
    /// Handles .outt files
    /// </summary>
    public class OuttFile : ICollection<OuttFile.Translation>
    {
        public class Translation
        {
            public string Input;
            public string Output;
            public string OutputStructure;
            public List<string> References = new List<string>();
            public List<string> OtherOutput = new List<string>();
        }

        protected const string k_strRefIndicator = "\\REF ";
        protected const string k_strTransDividider = "  -+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-";
        protected const string k_strOutStructIndicator = "generate2 {";
        /// <summary>
        /// The twenty-'=' line that WriteTranslation emits matches this pattern, so written blocks
        /// are split the same way on reading.
        /// </summary>
        protected static Regex s_regexDivider = new Regex("^={10,}$");

        protected List<Translation> m_lt = new List<Translation>();

        public OuttFile()
        {
        }

        public int Count
        {
            get { return m_lt.Count; }
        }

        public Translation this[int i]
        {
            get { return m_lt[i]; }
        }

        public void Load(string sFilename)
        {
            using (StreamReader sr = new StreamReader(sFilename))
            {
                Load(sr);
            }
        }

        public void Load(string sFilename, Encoding e)
        {
            using (StreamReader sr = new StreamReader(sFilename, e))
            {
                Load(sr);
            }
        }

        /// <summary>
        /// Appends to the records already held, so call Clear first to replace them.
        /// </summary>
        public void Load(TextReader tr)
        {
            List<string> rgs = new List<string>();
            while (ReadOneBlock(tr, rgs))
            {
                m_lt.Add(ParseBlockIntoTranslation(rgs));
                rgs.Clear();
            }
        }

        /// <summary>
        /// Returns true, with the block's lines appended to ls, once a divider line is read. At end
        /// of input the partial block is cleared and false is returned, so any lines after the last
        /// divider never become a record.
        /// </summary>
        protected static bool ReadOneBlock(TextReader sr, List<string> ls)
        {
            string s;
            while ((s = sr.ReadLine()) != null)
            {
                if (s_regexDivider.IsMatch(s))
                {
                    // Done.
                    return true;
                }
                else
                {
                    ls.Add(s);
                }
            }
            ls.Clear();
            return false;
        }

        /// <summary>
        /// Parses in three stages over a single index. First, the first non-blank line becomes
        /// Input. Second, lines starting with the REF marker are collected up to the exact
        /// transition divider. Third, a line followed by one starting with the structure marker
        /// becomes Output and that next line OutputStructure, while other lines go to OtherOutput.
        /// If a stage finds nothing, the record is returned with its later fields left null or
        /// empty.
        /// </summary>
        protected static Translation ParseBlockIntoTranslation(List<string> rgs)
        {
            Translation t = new Translation();
            int i = 0;
            for (; i < rgs.Count; i++)
            {
                if (rgs[i].Trim().Length > 0)
                {
                    t.Input = rgs[i];
                    break;
                }
            }
            if (t.Input == null) return t;
            bool fFoundTrans = false;
            for (; i < rgs.Count; i++)
            {
                if (rgs[i].StartsWith(k_strRefIndicator))
                {
                    t.References.Add(rgs[i].Substring(k_strRefIndicator.Length));
                }
                else if (rgs[i] == k_strTransDividider)
                {
                    fFoundTrans = true;
                    break;
                }
            }
            if (!fFoundTrans) return t;
            bool fFoundStruct = false;
            for (; i < rgs.Count; i++)
            {
                if (!fFoundStruct && i+1 < rgs.Count)
                {
                    if (rgs[i+1].StartsWith(k_strOutStructIndicator))
                    {
                        t.Output = rgs[i];
                        t.OutputStructure = rgs[i+1];
                        fFoundStruct = true;
                        i++;
                        continue;
                    }
                }
                t.OtherOutput.Add(rgs[i]);
            }
            return t;
        }

        public void Save(string s)
        {
            using (StreamWriter sw = new StreamWriter(s))
            {
                Save(sw);
            }
        }

        public void Save(string s, Encoding e)
        {
            using (StreamWriter sw = new StreamWriter(s, false, e))
            {
                Save(sw);
            }
        }

        public void Save(TextWriter tw)
        {
            foreach (Translation t in m_lt)
            {
                WriteTranslation(tw, t);
            }
        }

        /// <summary>
        /// Starts with a blank line, which the parser skips when it looks for the input.
        /// OtherOutput is not written, and a null Output or OutputStructure comes out as an empty
        /// line.
        /// </summary>
        public static void WriteTranslation(TextWriter tw, Translation t)
        {
            tw.WriteLine();
            tw.WriteLine(t.Input);
            foreach (string s in t.References)
            {
                tw.WriteLine(k_strRefIndicator + s);
            }
            tw.WriteLine(k_strTransDividider);
            tw.WriteLine(t.Output);
            tw.WriteLine(t.OutputStructure);
            tw.WriteLine("====================");
        }

        public void Add(Translation item)
        {
            m_lt.Add(item);
        }

        public void Clear()
        {
            m_lt.Clear();
        }

        public bool Contains(Translation item)
        {
            return m_lt.Contains(item);
        }

        public void CopyTo(Translation[] array, int arrayIndex)
        {
            m_lt.CopyTo(array, arrayIndex);
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(Translation item)
        {
            return m_lt.Remove(item);
        }

        public IEnumerator<Translation> GetEnumerator()
        {
            return m_lt.GetEnumerator();
        }

        /// <summary>
        /// This is lazy: the file stays open until enumeration finishes or the enumerator is
        /// disposed. Clearing rgs after each yield is fine, because the parsed record holds the
        /// strings themselves, not the list.
        /// </summary>
        public static IEnumerable<Translation> GetOuttBlocks(string sFilename)
        {
            using (StreamReader sr = new StreamReader(sFilename))
            {
                List<string> rgs = new List<string>();
                while (ReadOneBlock(sr, rgs))
                {
                    yield return ParseBlockIntoTranslation(rgs);
                    rgs.Clear();
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.m_lt.GetEnumerator();
        }
    }
}
