/*
 * Reads '|'-separated treelet alignment lines (gzip or plain) and streams them through three lazy
 * stages. GetTreeletLines skips a line equal to the one before it and parses the rest into pairs;
 * GetTreeletPairs merges adjacent identical pairs by summing their joint counts; GetTreeletGroups
 * gathers adjacent pairs sharing a first treelet into groups. A shared TreeletPruner prunes
 * singletons as each pair joins a group and applies full pruning just before each group is
 * yielded. Merging and grouping only compare neighbours, so input must already be ordered with
 * equal items adjacent. The two collate passes chain these stages to write count-annotated tables,
 * and PruneMismatchedSlots separately filters lines by their slot variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using Common.Utils;
using Common.IO;

namespace Common.MT.TreeletExtraction
{
    public class ALNparser
    {
        public static bool ELL_fDebug = false;

        /// <summary>
        /// Each value fixes how many '|'-separated fields a line holds (see NumToks) and whether it
        /// carries words and a count field.
        /// </summary>
        public enum FileFormat { S_S_F, W_S_W_S_F, S_S_C_F, W_S_W_S_C_F, C_S_S_C_F }
        /// <summary>
        /// When ELL_fDebug is set, GetTreeletGroups flags pairs whose first structure equals
        /// debug_s1 exactly, so that FullPruning logs and traces them.
        /// </summary>
        public static string debug_s1 =    "{1 1 % N R{2 2 between P}}";
        public static string debug_t1 =      "{1 1 % ? R{2 2 από ? R{3 3 το ?}}}";
        public static string debug_tBest = "{1 1 % ? R{2 2 μεταξύ ?}}";

        /// <summary>
        /// Bound once in the constructor, so every line of one parser is read with a single format.
        /// </summary>
        private delegate TreeletPair ParseTreeletLineDelegate(string sLine);

        private FileFormat m_InputFormat;
        private TreeletPruner m_treeletpruner;
        private ParseTreeletLineDelegate m_ParseTreeletLine;
        private bool m_fCompressed = true;

        public ALNparser(FileFormat inputformat, bool compressed, TreeletPruner pruner)
        {
            m_treeletpruner = pruner;
            m_InputFormat = inputformat;
            m_fCompressed = compressed;
            // S_S_F lines carry no count field and are scanned character by character; all other
            // formats go through the generic split parser.
            if (m_InputFormat == FileFormat.S_S_F)
                m_ParseTreeletLine = new ParseTreeletLineDelegate(ParseTreeletLine_S_S_F);
            else
                m_ParseTreeletLine = new ParseTreeletLineDelegate(ParseTreeletLine);
        }

        public static bool HasWords(FileFormat f) { return f == FileFormat.W_S_W_S_F || f == FileFormat.W_S_W_S_C_F; }
        public bool HasWords() { return HasWords(m_InputFormat); }

        // <summary>
        // number of components
        // </summary>
        public static int NumToks(FileFormat f)
        {
            // The count includes the trailing from field but not the optional contiguity field,
            // which ParseTreeletLine accepts as one extra field; unlisted formats give 0.
            if (f == FileFormat.S_S_F)
                return 3;
            if (f == FileFormat.W_S_W_S_F || f == FileFormat.C_S_S_C_F)
                return 5;
            if (f == FileFormat.S_S_C_F)
                return 4;
            if (f == FileFormat.W_S_W_S_C_F)
                return 6;

            return 0;
        }

        public int NumToks() { return NumToks(m_InputFormat); }

        static char[] rgDelim = new char[] { ' ' };

        /// <summary>
        /// For formats with a count field (index 2 for S_S_C_F, 4 for W_S_W_S_C_F), that field
        /// holds two space-separated integers, e.g. "3 7" gives Count2=3 and JointCount=7;
        /// int.Parse throws on malformed text. Other formats get Count2=0 and JointCount=1, so each
        /// raw line counts once and later skips singleton pruning in AddToGroup.
        /// </summary>
        public void GetCounts(string[] rgstr, ref int Count2, ref int JointCount)
        {
            if (m_InputFormat == FileFormat.S_S_C_F || m_InputFormat == FileFormat.W_S_W_S_C_F)
            {
                string[] rgs2 = rgstr[m_InputFormat == FileFormat.S_S_C_F ? 2 : 4].Split(rgDelim, StringSplitOptions.RemoveEmptyEntries);

                Count2 = int.Parse(rgs2[0]);
                JointCount = int.Parse(rgs2[1]);
            }
            else
            {
                Count2 = 0;
                JointCount = 1;
            }
        }

        /// <summary>
        /// Matches a whole word starting "xxx" and ending "x" and captures the middle, e.g.
        /// "xxxNP1x" captures "NP1".
        /// </summary>
        static Regex slotpattern = new Regex(@"\bxxx(\S+?)x\b", RegexOptions.Compiled);

        /// <summary>
        /// Two from tags match when both end in a dot followed by a digit run and the text before
        /// the dot is identical, e.g. "corpus.12" and "corpus.7" both have the dot at index 6 and
        /// share "corpus", so they match. Prefixes of different length, a missing dot or an empty
        /// string give false.
        /// </summary>
        public static bool SameFromFile(string f1, string f2)
        {
            // need to strip off filenames
            int n = f1.Length - 1;
            while (n >= 0 && char.IsDigit(f1[n]))
                n--;

            int m = f2.Length - 1;
            while (m >= 0 && char.IsDigit(f2[m]))
                m--;

            if (n != m || n < 0)
                return false;

            if (f1[n] != '.' || f2[m] != '.')
                return false;

            return 0 == string.CompareOrdinal(f1, 0, f2, 0, n);
        }

        /// <summary>
        /// Each '|' closes a field spanning its first to last non-space character: the first
        /// becomes treelet1, the second treelet2, and the text after the last '|' becomes the
        /// single from entry. For example "a b | c | f" gives "a b", "c" and ["f"]. An empty field
        /// logs and returns null, and counts default to Count2 0 and JointCount 1.
        /// </summary>
        private TreeletPair ParseTreeletLine_S_S_F(string sLine)
        {
            TreeletPair pair = new TreeletPair();
            pair.FromList = new List<string>();
            pair.Count2 = 0;
            pair.JointCount = 1;

            int nStart = -1;
            int nEnd = -1;
            for (int i = 0; i < sLine.Length; i++)
            {
                if (sLine[i] == '|')
                {
                    if (nStart == -1)
                    {
                        Logger.WriteLine("Bad line1: {0}", sLine);
                        return null;
                    }
                    if (pair.treelet1 == null)
                        pair.treelet1 = new Treelet(null, sLine.Substring(nStart, nEnd - nStart + 1));
                    else
                        pair.treelet2 = new Treelet(null, sLine.Substring(nStart, nEnd - nStart + 1));

                    nStart = nEnd = -1;
                }
                else if (sLine[i] != ' ')
                {
                    if (nStart == -1)
                        nStart = i;
                    nEnd = i;
                }
            }

            if (nStart == -1)
            {
                Logger.WriteLine("Bad line1: {0}", sLine);
                return null;
            }
            pair.FromList.Add(sLine.Substring(nStart, nEnd - nStart + 1));
            return pair;
        }

        private TreeletPair ParseTreeletLine(string sLine)
        {
            // A line is accepted with exactly NumToks fields, or one more carrying contiguity
            // flags; otherwise it is logged and dropped as null.
            string[] rgstr = sLine.Split(new char[] { '|' });
            int nToks = this.NumToks();
            if (rgstr.Length < nToks || rgstr.Length > nToks + 1)
            {
                Logger.WriteLine("Bad line1: {0}", sLine);
                return null;
            }

            TreeletPair pair = new TreeletPair();
            pair.FromList = new List<string>();
            // Word formats interleave words and structure for each side; other formats start with
            // the two structures.
            if (this.HasWords())
            {
                pair.treelet1 = new Treelet(rgstr[0].Trim(), rgstr[1].Trim());
                pair.treelet2 = new Treelet(rgstr[2].Trim(), rgstr[3].Trim());
            }
            else
            {
                pair.treelet1 = new Treelet(null, rgstr[0].Trim());
                pair.treelet2 = new Treelet(null, rgstr[1].Trim());
            }

            GetCounts(rgstr, ref pair.Count2, ref pair.JointCount);
            // The from field is always the last required field, after any count field.
            pair.FromList.Add(rgstr[nToks - 1].Trim());

            if (rgstr.Length > nToks)
            {
                // The contiguity field holds one character per side, e.g. "10" marks treelet1
                // contiguous and treelet2 not; without it both keep the default true.
                string sContig = rgstr[nToks].Trim();
                pair.treelet1.Contig = sContig[0] == '1';
                pair.treelet2.Contig = sContig[1] == '1';
            }

            return pair;
        }

        /// <summary>
        /// Contig stays true unless a contiguity field says otherwise, and SingletonCheckKeep reads
        /// it under CONTIG_BOTH.
        /// </summary>
        public class Treelet
        {
            public string Words;
            public string Structure;
            public bool Contig = true;

            public Treelet(string w, string s) { Words = w; Structure = s; }

            /// <summary>
            /// Structures must match ordinally, and words must either both be null or match
            /// ordinally.
            /// </summary>
            public bool Identical(Treelet t2) { return 0 == string.CompareOrdinal(Structure, t2.Structure) && ((Words == null && t2.Words == null) || 0 == string.CompareOrdinal(Words, t2.Words)); }
            public bool Identical(string w, string s) { return 0 == string.CompareOrdinal(Structure, s) && ((Words == null && w == null) || 0 == string.CompareOrdinal(Words, w)); }

            public void Write(System.IO.StreamWriter sw, bool fHasWords)
            {
                if (fHasWords)
                    sw.Write("{0} | {1}", Words, Structure);
                else
                    sw.Write("{0}", Structure);
            }

        }

        /// <summary>
        /// JointCount is the number of times the pair was seen and grows as Merge sums duplicates;
        /// Count2 comes from GetCounts; FromList holds the from tags gathered across merges.
        /// </summary>
        public class TreeletPair
        {
            public const int MAX_FROMLIST = 4;
            public Treelet treelet1;
            public Treelet treelet2;
            public int JointCount;
            public int Count2;
            public int DryadIdx;
            public bool fDebug = false;
            public List<string> FromList;

            public bool Identical(TreeletPair t2) { return treelet1.Identical(t2.treelet1) && treelet2.Identical(t2.treelet2); }
            /// <summary>
            /// Counts are always summed, even when FromList is already at MAX_FROMLIST. The cap is
            /// checked once before the loop, and a tag is appended only when SameFromFile says it
            /// differs from the current last entry, so consecutive tags from one file base collapse
            /// to one.
            /// </summary>
            public void Merge(TreeletPair t2)
            {
                JointCount += t2.JointCount;
                if (FromList.Count >= MAX_FROMLIST)
                    return;

                foreach (string s in t2.FromList)
                    if (!SameFromFile(s, FromList[FromList.Count - 1]))
                        FromList.Add(s);
            }

            private static void Write_Internal(System.IO.StreamWriter sw, Treelet t1, Treelet t2, bool fHasWords)
            {
                if (fHasWords)
                    sw.Write("{0} | {1} | {2} | {3}", t1.Words, t1.Structure, t2.Words, t2.Structure);
                else
                    sw.Write("{0} | {1}", t1.Structure, t2.Structure);
            }

            /// <summary>
            /// No line break is written here; TreeletGroup.Write adds it. fReverse swaps which
            /// treelet is written first, so a later read groups on the other side. C_S_S_C_F writes
            /// "Count1 | pair | Count2 JointCount | from", while the count formats write "pair |
            /// Count1 JointCount | from".
            /// </summary>
            public void Write(System.IO.StreamWriter sw, bool fReverse, FileFormat format, int Count1)
            {
                if (format == FileFormat.C_S_S_C_F)
                    sw.Write("{0} | ", Count1);

                if (fReverse)
                    Write_Internal(sw, treelet2, treelet1, HasWords(format));
                else
                    Write_Internal(sw, treelet1, treelet2, HasWords(format));

                if (format == FileFormat.C_S_S_C_F)
                    sw.Write(" | {0} {1}", Count2, JointCount);
                else if (format == FileFormat.S_S_C_F || format == FileFormat.W_S_W_S_C_F)
                    sw.Write(" | {0} {1}", Count1, JointCount);

                sw.Write(" |");
                foreach (string s in FromList) sw.Write(" {0}", s);
            }

        }

        [Serializable]
        public class TreeletPruner
        {
            /// <summary>
            /// A sign of -1 orders pairs by descending JointCount, which FullPruning relies on.
            /// </summary>
            private class TreeletPairComparer : IComparer<TreeletPair>
            {
                private int m_iSign = 1;
                public TreeletPairComparer(int sign) { m_iSign = sign; }
                int IComparer<TreeletPair>.Compare(TreeletPair x, TreeletPair y) { return this.m_iSign * (x.JointCount - y.JointCount); }
            }

            private bool m_fTrace;

            private SingletonPruningType m_SingletonPruningType;
            private int m_SingletonPruningSize;
            private bool m_fFullPruning;

            /// <summary>
            /// FullPruning drops a pair when its share of the group count is below
            /// PROB_ABS_THRESHOLD, or when its count times PROB_MULT_THRESHOLD is below the best
            /// count.
            /// </summary>
            public static readonly int PROB_MULT_THRESHOLD = 20;
            public static readonly double PROB_ABS_THRESHOLD = 0.01;

            public TreeletPruner(SingletonPruningType t, int n, bool fullpruning, bool trace)
            {
                m_SingletonPruningType = t;
                m_SingletonPruningSize = n;
                m_fFullPruning = fullpruning;
                m_fTrace = trace;
            }

            private static bool IsSingleNodeStructure(string s) { return s.IndexOf('{', 1) < 0; }
            /// <summary>
            /// Counts each '{' after position 0, plus one for the root node, e.g. "{1 1 % N R{2 2
            /// between P}}" gives 2.
            /// </summary>
            private static int CountStructureNodes(string s)
            {
                int n = 1;

                int m = 1;
                while ((m = s.IndexOf('{', m)) >= 0)
                {
                    n++;
                    m++;
                }

                return n;
            }

            /// <summary>
            /// Only pairs seen once can be dropped. SIZE_BOTH keeps one when both sides have at
            /// most m_SingletonPruningSize nodes, SIZE_EITHER when either side does, and
            /// CONTIG_BOTH when both sides are contiguous. A case that fails its test, or any
            /// unlisted value, falls through to the drop.
            /// </summary>
            public bool SingletonCheckKeep(TreeletPair t)
            {
                // everything is with multiplicity > 1
                if (t.JointCount > 1)
                    return true;

                switch (m_SingletonPruningType)
                {
                    case SingletonPruningType.NONE:
                        // keep everything
                        return true;
                    case SingletonPruningType.SIZE_BOTH:
                        if (CountStructureNodes(t.treelet1.Structure) <= m_SingletonPruningSize && CountStructureNodes(t.treelet2.Structure) <= m_SingletonPruningSize)
                            return true;
                        break;
                    case SingletonPruningType.SIZE_EITHER:
                        if (CountStructureNodes(t.treelet1.Structure) <= m_SingletonPruningSize || CountStructureNodes(t.treelet2.Structure) <= m_SingletonPruningSize)
                            return true;
                        break;
                    case SingletonPruningType.CONTIG_BOTH:
                        if (t.treelet1.Contig && t.treelet2.Contig)
                            return true;
                        break;
                }

                if (m_fTrace)
                    Console.WriteLine("Dropping singleton: {0} | {1} | {2} {3} | {4}{5}", t.treelet1.Structure, t.treelet2.Structure, CountStructureNodes(t.treelet1.Structure), CountStructureNodes(t.treelet2.Structure), t.treelet1.Contig ? 1 : 0, t.treelet2.Contig ? 1 : 0);
                return false;
            }

            /// <summary>
            /// After the descending sort, the loop truncates the list at the first pair that fails
            /// a test. Every test depends on the count alone, so later pairs, whose counts are no
            /// larger, would fail too. For example, with Count1=200 and a best count of 50, a pair
            /// with count 2 has ratio 0.01, which passes the absolute test, but 2*20=40 is below
            /// 50, so it and all later pairs are removed.
            /// </summary>
            public void FullPruning(TreeletGroup g)
            {
                if (g.listTreeletPairs.Count == 0)
                    return;

                if (!m_fFullPruning)
                    return;

                // sort by descending probability
                g.listTreeletPairs.Sort(new TreeletPairComparer(-1));

                // The best count is read before any removal, so pairs are always measured against
                // the group's top pair.
                int nBestCount = g.listTreeletPairs[0].JointCount;

                if (ELL_fDebug)
                {
                    foreach (TreeletPair treelet in g.listTreeletPairs)
                        if (treelet.fDebug)
                        {
                            TreeletPair tmax = g.listTreeletPairs[0];

                            string sMessage = string.Format("max c(s,*)={0}, c(s)={1}, c(t)={2}", tmax.JointCount, g.Count1, tmax.Count2);
                            string sTrace = string.Format("{0} | {1}", tmax.treelet1.Structure, tmax.treelet2.Structure);

                            Logger.WriteLine(sMessage);
                            Logger.WriteLine(sTrace);
                            break;
                        }
                }

                for (int i = 0; i < g.listTreeletPairs.Count; i++)
                {
                    TreeletPair Pair = g.listTreeletPairs[i];

                    // Count1 also includes the counts of pairs that singleton pruning left out of
                    // the list, so the ratio is taken against every occurrence of the first
                    // treelet.
                    double dRatio = ((double)Pair.JointCount) / g.Count1;
                    if (dRatio < PROB_ABS_THRESHOLD)
                    {
                        if (m_fTrace || Pair.fDebug)
                            Console.WriteLine("Dropping: mapping prob {0} is lower than threshold {1}: {2} | {3}", dRatio, PROB_ABS_THRESHOLD, Pair.treelet1.Structure, Pair.treelet2.Structure);

                        g.listTreeletPairs.RemoveRange(i, g.listTreeletPairs.Count - i);
                        break;
                    }

                    if (Pair.JointCount * PROB_MULT_THRESHOLD < nBestCount)
                    {
                        if (m_fTrace || Pair.fDebug)
                            Console.WriteLine("Dropping: mapping count {0} is {1} times lower than current best {2}: {3} | {4}", Pair.JointCount, PROB_MULT_THRESHOLD, nBestCount, Pair.treelet1.Structure, Pair.treelet2.Structure);

                        g.listTreeletPairs.RemoveRange(i, g.listTreeletPairs.Count - i);
                        break;
                    }

                    // We prefer non-singleton mappings to singleton mappings.
                    if (nBestCount > 1 && Pair.JointCount == 1)
                    {
                        if (m_fTrace || Pair.fDebug)
                            Console.WriteLine("Dropping: Singleton mapping after non-singleton: {0} | {1}", Pair.treelet1.Structure, Pair.treelet2.Structure);

                        g.listTreeletPairs.RemoveRange(i, g.listTreeletPairs.Count - i);
                        break;
                    }

                }
            }
        }

        /// <summary>
        /// Count1 sums the JointCount of every pair offered to AddToGroup, whether kept or not, and
        /// Write emits it with each kept pair.
        /// </summary>
        public class TreeletGroup
        {
            Treelet treelet1;
            public int Count1;
            public List<TreeletPair> listTreeletPairs;

            public TreeletGroup(Treelet t) { listTreeletPairs = new List<TreeletPair>(); treelet1 = t; Count1 = 0; }

            public static TreeletGroup NewTreeletGroup(TreeletPair pair, TreeletPruner pruner)
            {
                TreeletGroup retVal = new TreeletGroup(pair.treelet1);
                retVal.AddToGroup(pair, pruner);
                return retVal;
            }
            /// <summary>
            /// Word formats group by the first treelet's words alone; other formats group by its
            /// structure.
            /// </summary>
            public bool SameGroup(TreeletPair t, bool fHasWords)
            {
                if (fHasWords)
                    return 0 == string.CompareOrdinal(treelet1.Words, t.treelet1.Words);
                else
                    return 0 == string.CompareOrdinal(treelet1.Structure, t.treelet1.Structure);
            }
            public void AddToGroup(TreeletPair t, TreeletPruner pruner)
            {
                // When Count2 is 0, as it is for formats without a count field, the pair is kept
                // without the singleton check.
                if (t.Count2 == 0 || pruner.SingletonCheckKeep(t))
                    listTreeletPairs.Add(t);

                Count1 += t.JointCount;
            }

            public void Write(System.IO.StreamWriter sw, bool fReverse, FileFormat format)
            {
                foreach (TreeletPair t in listTreeletPairs)
                {
                    t.Write(sw, fReverse, format, Count1);
                    sw.WriteLine();
                }
            }
        }


        // <summary>
        // Extract structures for treelets
        // </summary>
        // <param name="sFilename"></param>
        // <returns></returns>
        public IEnumerable<TreeletPair> GetTreeletLines(string sFilename)
        {
            TreeletPair pair;
            Encoding ec = Encoding.Unicode;
            string sPrev = null;

            // Input is decoded as UTF-16 (Encoding.Unicode) from either a gzip or a plain file.
            // Only a line identical to the one just before it is skipped.
            foreach (string sLine in m_fCompressed ? FileEnum.GetLinesGZ(sFilename, ec) : FileEnum.GetLines(sFilename, ec))
            {
                if (sPrev != null && string.CompareOrdinal(sPrev, sLine) == 0)
                    continue;

                sPrev = sLine;
                pair = m_ParseTreeletLine(sLine);
                if (pair != null)
                    yield return pair;
            }
            yield break;
        }

        /// <summary>
        /// Each pair is held back until a pair that differs arrives, so merged counts are complete
        /// before it is yielded; the last held pair is yielded after the loop.
        /// </summary>
        public IEnumerable<TreeletPair> GetTreeletPairs(string sFilename)
        {
            TreeletPair prev = null;

            foreach (TreeletPair pair in GetTreeletLines(sFilename))
            {

                if (prev == null)
                {
                    prev = pair;
                    continue;
                }

                if (prev.Identical(pair))
                {
                    prev.Merge(pair);
                    continue;
                }

                yield return prev;
                prev = pair;
            }
            if (prev != null)
                yield return prev;

            yield break;
        }

        /// <summary>
        /// A group is yielded only after the first pair that belongs elsewhere arrives. FullPruning
        /// runs on it just before it is yielded, and again on the final group after the loop.
        /// </summary>
        public IEnumerable<TreeletGroup> GetTreeletGroups(string sFilename)
        {
            TreeletGroup group = null;
            foreach (TreeletPair pair in GetTreeletPairs(sFilename))
            {
                if (ELL_fDebug && pair.treelet1.Structure == debug_s1)
                    pair.fDebug = true;

                if (group == null)
                {
                    group = TreeletGroup.NewTreeletGroup(pair, m_treeletpruner);
                    continue;
                }

                if (group.SameGroup(pair, this.HasWords()))
                {
                    group.AddToGroup(pair, m_treeletpruner);
                    continue;
                }

                // New group. First full group filtering
                m_treeletpruner.FullPruning(group);

                // The new group is started with the pair that ended the previous group, so that
                // pair is not lost.
                yield return group;

                group = TreeletGroup.NewTreeletGroup(pair, m_treeletpruner);
            }

            if (group != null)
            {
                m_treeletpruner.FullPruning(group);
                yield return group;
            }
            yield break;
        }

        /// <summary>
        /// Uses a pruner that keeps everything, reads uncounted lines and writes each pair reversed
        /// with its group total. That total becomes the Count1 field in the output, which a
        /// count-format reader takes as Count2.
        /// </summary>
        public static void CollateTreeletTable_Pass1(string sInFile, string sOutFile, bool fWords, bool fCompressed, bool fPrune)
        {
            using (Timer t = new Timer("Pass1"))
            {
                using (StreamWriter sw = GZHelper.OpenWriter(sOutFile, Encoding.UTF8, fCompressed))
                {
                    TreeletPruner pruner = new TreeletPruner(SingletonPruningType.NONE,0,false,false);
                    ALNparser parser = new ALNparser(fWords ? FileFormat.W_S_W_S_F : FileFormat.S_S_F, fCompressed, pruner);
                    foreach (TreeletGroup g in parser.GetTreeletGroups(sInFile))
                        g.Write(sw, true, fWords ? FileFormat.W_S_W_S_C_F : FileFormat.S_S_C_F);
                }
            }
        }

        // <summary>
        // Process the table, and find Count2, and JointCount;
        // </summary>
        public static void CollateTreeletTable_Pass2(string sInFile, string sOutfile, bool fWords, bool fCompressed, SingletonPruningType prunetype, int nPruneSize, bool FullPrune, bool trace)
        {
            using (Timer t = new Timer("Pass2"))
            {
                using (StreamWriter sw = GZHelper.OpenWriter(sOutfile, Encoding.UTF8, fCompressed))
                {
                    TreeletPruner pruner = new TreeletPruner(prunetype, nPruneSize, FullPrune, trace);
                    ALNparser parser = new ALNparser(fWords ? FileFormat.W_S_W_S_C_F : FileFormat.S_S_C_F, fCompressed, pruner);

                    foreach (TreeletGroup g in parser.GetTreeletGroups(sInFile))
                    {
                        g.Write(sw, false, FileFormat.C_S_S_C_F);
                    }
                }
            }
        }

        /// <summary>
        /// Maps each slot name captured by slotpattern to how many times it occurs in the tree.
        /// </summary>
        private static Dictionary<string, int> FindSlots(string tree)
        {
            Dictionary<string, int> vars = new Dictionary<string, int>();

            foreach (Match m in slotpattern.Matches(tree.Trim()))
            {
                string v = m.Groups[1].Value;
                int cnt;
                if (vars.TryGetValue(v, out cnt))
                    vars[v]++;
                else
                    vars.Add(v, 1);
            }
            return vars;
        }

        /// <summary>
        /// Lines that do not split into exactly four non-empty '|' fields are skipped. A line is
        /// kept only when its first two fields use the same slot names the same number of times,
        /// e.g. "xxxAx foo xxxAx" and "bar xxxAx xxxAx" both give A:2.
        /// </summary>
        public static IEnumerable<string> PruneMismatchedSlots(string input, Encoding ec, bool isZippedInput)
        {
            foreach (string line in FileEnum.GetLinesMaybeGZ(input, ec, isZippedInput))
            {
                string[] trees ;

                trees = line.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);


                if (trees.Length != 4)
                    continue;

              

                Dictionary<string, int> vars1 = FindSlots(trees[0]);
                Dictionary<string, int> vars2 = FindSlots(trees[1]);
                // Different counts of distinct names fail at once; otherwise each name of the
                // first tree must appear in the second with the same count.
                bool isGoodPair = vars1.Count == vars2.Count;
                if (isGoodPair)
                    foreach (string v1 in vars1.Keys)
                    {
                        if (!vars2.ContainsKey(v1) || vars2[v1] != vars1[v1])
                        {
                            isGoodPair = false;
                            break;
                        }
                    }
                if (isGoodPair)
                    foreach (string v2 in vars2.Keys)
                    {
                        if (!vars1.ContainsKey(v2))
                        {
                            isGoodPair = false;
                            break;
                        }
                    }

                if (!isGoodPair)
                    continue;

                yield return line;
                // here the two trees have the same number of (identically named) slots

            }

            yield break;
        }
    }
}
