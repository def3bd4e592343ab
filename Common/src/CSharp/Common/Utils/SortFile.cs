/*
 * Sorts text files of lines either by running an external sort program or in process with an
 * external merge sort: the input is read in chunks, each chunk is sorted in memory and written to
 * its own file, and the chunk files are then merged into the output through a priority queue of
 * line enumerators. A generic ScalableSort does the same for any serializable item type, buffering
 * a fixed count of items and spilling sorted runs to temp files. Merging is lazy there, so the
 * temp files are removed only once the caller reads the merged sequence to its end. Nested
 * comparers supply ordinal and leading-integer ordering, with a sign for reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Common.Collections;
using Common.IO;

namespace Common.Utils
{
    public class SortFile
    {
        private static Encoding s_encoding = new UTF8Encoding(false);

        /// <summary>
        /// Builds a command line from the flags and runs one of two executables, chosen by
        /// fUnicode, through Shell.Run; any nonzero value returned is turned into an exception, and
        /// the output file is left to the executable.
        /// </summary>
        public static void Sort(string sInfile, string sOutfile, bool fUnicode, bool fNumeric, bool fReverse)
        {
            string sOptions = "";
            if (fNumeric)
            {
                sOptions += " -n";
            }
            if (fReverse)
            {
                sOptions += " -r";
            }

            string sExe = fUnicode ? "usort.exe" : "asort.exe";
            string sArgs = sOptions + " -o \"" + sOutfile + "\" \"" + sInfile + "\"";

            if (Shell.Run(sExe, sArgs) != 0)
            {
                throw new Exception("Sort failed -- returned nonzero exception.");
            }
        }

        public static void InternalSort(string sInfile, string sOutfile)
        {
            InternalSort(sInfile, sOutfile, false, false, false);
        }

        public static void InternalSort(string sInfile, string sOutfile, bool fGZip)
        {
            InternalSort(sInfile, sOutfile, fGZip, false, false);
        }

        public static void InternalSort(string sInfile, string sOutfile, bool fGZip, bool fNumeric, bool fReverse)
        {
            // The default chunk limit is 200L * 1024 * 1024 = 209,715,200, measured in string
            // characters rather than bytes.
            InternalSort(sInfile, sOutfile, fGZip, fNumeric, fReverse, 200L * 1024 * 1024);
        }

        /// <summary>
        /// The single fGZip flag applies to the input, the chunk files and the output alike; chunk
        /// files are named sOutfile plus ".0", ".1" and so on, beside the output.
        /// </summary>
        public static void InternalSort(string sInfile, string sOutfile, bool fGZip, bool fNumeric, bool fReverse, long chunk_size)
        {
            List<string> lsLines = new List<string>();
            List<string> lsChunkFiles = new List<string>();
            long lChunkSize = 0;
            int iChunk = 0;

            IComparer<string> cmp;
            if (fNumeric)
            {
                // Reverse order only flips the comparer's sign; the same comparer drives both the
                // chunk sorts and the merge, so they must agree.
                cmp = new NumericComparer(fReverse ? -1 : 1);
            }
            else
            {
                cmp = new OrdinalComparer(fReverse ? -1 : 1);
            }

            foreach (string sLine in GetLines(sInfile, s_encoding, fGZip))
            {
                lsLines.Add(sLine);
                // Only characters are counted, not line breaks or encoded bytes, so the real file
                // size of a chunk differs from chunk_size.
                lChunkSize += sLine.Length;

                // A chunk is flushed once the running count exceeds the limit, so each full chunk
                // holds slightly more than chunk_size characters, including the line that crossed
                // it.
                if (lChunkSize > chunk_size)
                {
                    string sChunkFile = sOutfile + "." + (iChunk++).ToString();
                    lsLines.Sort(cmp);
                    using (StreamWriter sw = GetWriter(sChunkFile, s_encoding, fGZip))
                    {
                        for (int i = 0; i < lsLines.Count; i++)
                        {
                            sw.WriteLine(lsLines[i]);
                        }
                    }
                    lsChunkFiles.Add(sChunkFile);
                    lsLines.Clear();
                    lChunkSize = 0;
                }
            }

            // Lines left after the loop form the last chunk; empty input produces no chunk file at
            // all and falls through to the merge with an empty list.
            if (lsLines.Count > 0)
            {
                string sChunkFile = sOutfile + "." + (iChunk++).ToString();
                lsLines.Sort(cmp);
                using (StreamWriter sw = GetWriter(sChunkFile, s_encoding, fGZip))
                {
                    for (int i = 0; i < lsLines.Count; i++)
                    {
                        sw.WriteLine(lsLines[i]);
                    }
                }
                lsChunkFiles.Add(sChunkFile);
                lsLines.Clear();
            }

            // With one chunk nothing needs merging, so it is renamed into place; any existing
            // output is deleted first because File.Move fails when the destination exists.
            if (lsChunkFiles.Count == 1)
            {
                if (File.Exists(sOutfile))
                {
                    File.Delete(sOutfile);
                }
                File.Move(lsChunkFiles[0], sOutfile);
                return;
            }

            MergeFiles(lsChunkFiles, sOutfile, fGZip, cmp);
        }

        private static string[] GetAllLines(string sFile, Encoding e, bool fGZip)
        {
            if (fGZip)
            {
                List<string> lsLines = new List<string>(FileEnum.GetLinesGZ(sFile, e));
                return lsLines.ToArray();
            }
            return File.ReadAllLines(sFile, e);
        }

        private static IEnumerable<string> GetLines(string sFile, Encoding e, bool fGZip)
        {
            if (fGZip)
            {
                return FileEnum.GetLinesGZ(sFile, e);
            }
            return FileEnum.GetLines(sFile, e);
        }

        private static StreamWriter GetWriter(string sFile, Encoding e, bool fGZip)
        {
            if (fGZip)
            {
                return GZHelper.OpenWriter(sFile, e);
            }
            return new StreamWriter(sFile, false, e);
        }

        /// <summary>
        /// Performs a k-way merge: every file contributes one enumerator, and an enumerator is
        /// queued only after MoveNext succeeds, so Current is valid whenever it is popped. The
        /// popped enumerator's line is written and the enumerator is advanced and requeued until it
        /// runs dry. Every input file is deleted afterward, whatever its origin.
        /// </summary>
        private static void MergeFiles(List<string> lsFiles, string sOut, bool fGZip, IComparer<string> cmp)
        {
            FixedSizePrioQueue<IEnumerator<string>> pq =
                new FixedSizePrioQueue<IEnumerator<string>>(lsFiles.Count, new EnumComparerAdaptor<string>(cmp, -1));

            foreach (string sFile in lsFiles)
            {
                IEnumerator<string> en = GetLines(sFile, s_encoding, fGZip).GetEnumerator();
                if (en.MoveNext())
                {
                    pq.Enqueue(en);
                }
            }

            using (StreamWriter sw = GetWriter(sOut, s_encoding, fGZip))
            {
                while (pq.Count > 0)
                {
                    IEnumerator<string> en = pq.PopBest();
                    sw.WriteLine(en.Current);
                    if (en.MoveNext())
                    {
                        pq.Enqueue(en);
                    }
                }
            }

            foreach (string sFile in lsFiles)
            {
                File.Delete(sFile);
            }
        }

        /// <summary>
        /// Merges every file matching the pattern in ascending ordinal order; the inputs are
        /// expected to be sorted already and are deleted after the merge.
        /// </summary>
        public static void MergeFiles(string sInFileGlob, string sOutFile, bool fGZip)
        {
            MergeFiles(new List<string>(FileEnum.GetFilesMatchingPattern(sInFileGlob)), sOutFile, fGZip, new OrdinalComparer(1));
        }

        public static void ScalableSort<T>(string infile, IComparer<T> comp, ISerializer<T> ser, int buffersize, string outfile)
        {
            ScalableSort<T>(SerializationBuffer.EnumerateFile<T>(infile, ser), comp, ser, buffersize, outfile);
        }

        public static void ScalableSort<T>(IEnumerable<T> e, IComparer<T> comp, ISerializer<T> ser, int buffersize, string outfile)
        {
            // Writing the enumeration to the file is what drives the lazy merge, so temp files are
            // cleaned up once this returns normally.
            SerializationBuffer.WriteEnumerationToFile<T>(ScalableSort<T>(e, comp, ser, buffersize), outfile, ser);
        }

        public static IEnumerable<T> ScalableSort<T>(string infile, IComparer<T> comp, ISerializer<T> ser, int buffersize)
        {
            return ScalableSort<T>(SerializationBuffer.EnumerateFile<T>(infile, ser), comp, ser, buffersize);
        }

        /// <summary>
        /// buffersize counts items, not bytes. With buffersize 3 and 7 items, runs are flushed
        /// before adding items 4 and 7, and the final single item is flushed after the loop,
        /// leaving three runs of 3, 3 and 1.
        /// </summary>
        public static IEnumerable<T> ScalableSort<T>(IEnumerable<T> e, IComparer<T> comp, ISerializer<T> ser, int buffersize)
        {
            List<string> tempfiles = new List<string>();
            List<T> buffer = new List<T>();

            foreach (T item in e)
            {
                if (buffer.Count >= buffersize)
                {
                    FinishBuffer<T>(comp, ser, tempfiles, buffer);
                }
                buffer.Add(item);
            }

            // When nothing was spilled, the whole input is sorted in memory and returned as a
            // list, with no temp files involved.
            if (tempfiles.Count == 0)
            {
                buffer.Sort(comp);
                return buffer;
            }

            if (buffer.Count > 0)
            {
                FinishBuffer<T>(comp, ser, tempfiles, buffer);
            }

            return MergeBuffers<T>(comp, ser, tempfiles);
        }

        /// <summary>
        /// As an iterator, none of this runs until the caller starts enumerating; the temp files
        /// are deleted only when the enumeration reaches its end.
        /// </summary>
        private static IEnumerable<T> MergeBuffers<T>(IComparer<T> comp, ISerializer<T> ser, List<string> tempfiles)
        {
            FixedSizePrioQueue<IEnumerator<T>> pq =
                new FixedSizePrioQueue<IEnumerator<T>>(tempfiles.Count, new EnumComparerAdaptor<T>(comp, -1));

            foreach (string sFile in tempfiles)
            {
                IEnumerator<T> en = SerializationBuffer.EnumerateFile<T>(sFile, ser).GetEnumerator();
                if (en.MoveNext())
                {
                    pq.Enqueue(en);
                }
            }

            while (!pq.IsEmpty)
            {
                IEnumerator<T> en = pq.PopBest();
                yield return en.Current;
                if (en.MoveNext())
                {
                    pq.Enqueue(en);
                }
            }

            foreach (string sFile in tempfiles)
            {
                File.Delete(sFile);
            }
        }

        private static void FinishBuffer<T>(IComparer<T> comp, ISerializer<T> ser, List<string> tempfiles, List<T> l)
        {
            l.Sort(comp);
            // Path.GetTempFileName creates an empty file and returns its path; the path is
            // recorded before writing so the merge can find it.
            string sTempFile = Path.GetTempFileName();
            tempfiles.Add(sTempFile);
            using (SerializationBuffer sb = new SerializationBuffer(sTempFile, FileAccess.Write))
            {
                for (int i = 0; i < l.Count; i++)
                {
                    ser.Write(sb, l[i]);
                }
            }
            // Clearing lets the caller reuse the same list as the next buffer.
            l.Clear();
        }

        private class NumericComparer : IComparer<string>
        {
            private int m_iSign = 1;

            public NumericComparer(int sign)
            {
                m_iSign = sign;
            }

            /// <summary>
            /// Skips leading spaces and tabs and then reads decimal digits up to the first
            /// non-digit; there is no sign handling. For example, "  42abc" gives 42 and "-5" gives
            /// 0.
            /// </summary>
            private int GetIntValue(string s)
            {
                int iValue = 0;
                int i = 0;

                while (i < s.Length && (s[i] == ' ' || s[i] == '\t'))
                {
                    i++;
                }

                for (int j = i; j < s.Length && s[j] >= '0' && s[j] <= '9'; j++)
                {
                    iValue *= 10;
                    iValue += s[j] - '0';
                }

                return iValue;
            }

            int IComparer<string>.Compare(string x, string y)
            {
                int iX = GetIntValue(x);
                int iY = GetIntValue(y);
                if (iX != iY)
                {
                    return m_iSign * (iX - iY);
                }
                // Equal numbers fall back to plain ordinal order, which m_iSign does not flip, so
                // ties stay ascending even in reverse mode.
                return string.CompareOrdinal(x, y);
            }
        }

        [Serializable]
        public class OrdinalComparer : IComparer<string>
        {
            private int m_iSign = 1;

            public OrdinalComparer(int sign)
            {
                m_iSign = sign;
            }

            int IComparer<string>.Compare(string x, string y)
            {
                return m_iSign * string.CompareOrdinal(x, y);
            }
        }
    }
}
