/*
 * Turns two line-aligned text files into a compact cached file of token-id counts and replays it
 * as sentence pairs for training. The constructor either reuses the cache, when the count file and
 * both vocab files exist, or tokenizes each line pair, assigns ids through the two Vocabs and
 * writes a source line and then a target line per pair. Pairs streams that file back two lines at
 * a time. Delete removes the three files. The ids in the count file are only meaningful together
 * with the vocab files written or read alongside it.
 */
using System;
using System.IO;
using Common.Text;
using System.Text;
using Common.Collections;
using System.Collections.Generic;
using Common.IO;
using Common.Utils;

namespace Common.MT.WordAlignment
{
    public class ModelOneCorpus
    {
        public Vocab SourceVocab = new Vocab();
        public Vocab TargetVocab = new Vocab();

        private string m_strFile;
        /// <summary>
        /// Holds one sentence pair as (token id, occurrence count) lists. The same instance is
        /// refilled for every pair that Pairs yields.
        /// </summary>
        private class SentencePair : IModelOneSentencePair
        {
            #region IModelOneSentencePair Members
            public IEnumerable<Pair<int, int>> Source()
            {
                return lpSource.Items();
            }

            public IEnumerable<Pair<int, int>> Target()
            {
                return lpTarget.Items();
            }
            #endregion

            public XList<Pair<int, int>> lpSource = new XList<Pair<int, int>>();
            public XList<Pair<int, int>> lpTarget = new XList<Pair<int, int>>();
        }

        public ModelOneCorpus(string sSrc, string sTgt, string sFile)
        {
            m_strFile = sFile;
            int iLineNo = 0;

            // All three files must be present to reuse the cache, because the ids in the count
            // file depend on the stored vocabularies. In this branch iLineNo stays 0, so the final
            // log line reports 0 lines read.
            if (File.Exists(m_strFile) && File.Exists(m_strFile + ".srcvocab") && File.Exists(m_strFile + ".tgtvocab"))
            {
                Logger.WriteLine("Using stored vocab / corpus file.");

                SourceVocab.Read(m_strFile + ".srcvocab");
                TargetVocab.Read(m_strFile + ".tgtvocab");
            }
            else
            {

                using (Timer t1 = new Timer("creating corpus"))
                {
                    using (StreamWriter sw = new StreamWriter(sFile))
                    {
                        foreach (Pair<string, string> p in PairEnum<string, string>.E(FileEnum.GetLines(sSrc), FileEnum.GetLines(sTgt)))
                        {
                            iLineNo++;
                            if (iLineNo % 10000 == 0)
                            {
                                Logger.WriteLine("{0} lines read / {1} src vocab items / {2} tgt vocab items",
                                    iLineNo, SourceVocab.Count, TargetVocab.Count);
                                Logger.Flush();
                            }

                            // need to normalize whitespace, e.g. all multiple spaces into a single space
                            List<int> l1 = GetToks(NormalizeWhitespace(p.First), SourceVocab);
                            List<int> l2 = GetToks(NormalizeWhitespace(p.Second), TargetVocab);

                            // The source line must come before the target line, because Pairs
                            // reads them back in that alternation.
                            WriteCountLine(sw, l1);
                            WriteCountLine(sw, l2);
                        }
                    }
                }

                SourceVocab.Write(m_strFile + ".srcvocab");
                TargetVocab.Write(m_strFile + ".tgtvocab");
            }
            Logger.WriteLine("{0} lines read / {1} src vocab items / {2} tgt vocab items",
                                    iLineNo, SourceVocab.Count, TargetVocab.Count);
        }

        public void Delete()
        {
            Action<string> delIfExists = str => { if (File.Exists(str)) { File.Delete(str); } };
            delIfExists(m_strFile);
            delIfExists(m_strFile + ".srcvocab");
            delIfExists(m_strFile + ".tgtvocab");
        }

        /// <summary>
        /// Looks up the reserved "[NULL]" entry in the target vocabulary. ModelOneCompute uses the
        /// same string for its empty-word alignment.
        /// </summary>
        public int NullToken
        {
            get
            {
                return TargetVocab["[NULL]"];
            }
        }

        enum NormState { INIT, PREVSPACE, PREVCHAR };
        /// <summary>
        /// Drops leading and trailing whitespace and collapses each inner run of whitespace into a
        /// single space. A space is only emitted when a non-space follows a space. For example, "
        /// a \t b  " becomes "a b", and an all-whitespace line becomes "".
        /// </summary>
        private static string NormalizeWhitespace(string p)
        {
            StringBuilder sb = new StringBuilder();
            NormState ns = NormState.INIT;
            foreach (char c in p)
            {
                if (char.IsWhiteSpace(c))
                {
                    if (ns == NormState.PREVCHAR)
                        ns = NormState.PREVSPACE;
                }
                else
                {
                    if (ns == NormState.PREVSPACE)
                        sb.Append(' '); // replaces all whitespace w/ single space if necessary
                    ns = NormState.PREVCHAR;
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Split with no arguments splits on whitespace. After normalization, an empty line still
        /// yields one empty-string token, so it maps to that token's id.
        /// </summary>
        private List<int> GetToks(string s, Vocab v)
        {
            List<int> l = new List<int>();
            foreach (string sTok in s.Split())
            {
                l.Add(v[sTok]);
            }
            return l;
        }

        /// <summary>
        /// Sorting puts equal ids next to each other before CountEnum produces the (id, count)
        /// pairs. The line layout is the number of pairs followed by "id count" for each pair,
        /// which is what ReadCountLine parses.
        /// </summary>
        private void WriteCountLine(TextWriter tw, List<int> l)
        {
            l.Sort();
            List<Pair<int, int>> lp = new List<Pair<int, int>>(CountEnum<int>.E(l));

            tw.Write(lp.Count);
            foreach (Pair<int, int> p in lp)
            {
                tw.Write(" {0} {1}", p.First, p.Second);
            }
            tw.WriteLine();
        }

        /// <summary>
        /// Pair i is read from fields 2i+1 and 2i+2 after the leading count. Resize sets the reused
        /// list's length to the count, so no entries from the previous sentence remain.
        /// </summary>
        private void ReadCountLine(string s, XList<Pair<int, int>> lp)
        {
            string[] rgs = s.Split();
            int iCount = int.Parse(rgs[0]);

            lp.Resize(iCount);
            Pair<int, int> p = default(Pair<int, int>);
            for (int i = 0; i < iCount; ++i)
            {
                p = new Pair<int, int>();
                p.First = int.Parse(rgs[(i * 2) + 1]);
                p.Second = int.Parse(rgs[(i * 2) + 2]);
                lp[i] = p;
            }
        }

        /// <summary>
        /// Each enumeration opens the file again with a 256 KB buffer and a sequential-scan hint,
        /// so several threads can each walk the whole file independently. The yielded object is
        /// reused for the next pair, so a caller must not keep it past the next MoveNext.
        /// </summary>
        public IEnumerable<IModelOneSentencePair> Pairs()
        {
            using (StreamReader sr = new StreamReader(new FileStream(m_strFile, FileMode.Open, 
                FileAccess.Read, FileShare.Read, (1 << 18), FileOptions.SequentialScan)))
            {
                SentencePair sp = new SentencePair();

                string sLine;
                while((sLine = sr.ReadLine()) != null)
                {
                    ReadCountLine(sLine, sp.lpSource);
                    // The file is written in line pairs, so a source line is always followed by
                    // its target line.
                    ReadCountLine(sr.ReadLine(), sp.lpTarget);

                    yield return sp;
                }
            }
        }

        /// <summary>
        /// These two properties are aliases for SourceVocab and TargetVocab.
        /// </summary>
        public Vocab ObsrvVocab
        {
            get { return SourceVocab; }
        }

        public Vocab StateVocab
        {
            get { return TargetVocab; }
        }
    }
}
