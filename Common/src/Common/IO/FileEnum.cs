/*
 * Reads text files line by line, optionally gzip-compressed, and writes lines through to files or
 * writers as a caller enumerates them. Most readers are lazy iterators: nothing is opened until
 * the first MoveNext, and the file closes when enumeration ends or the enumerator is disposed.
 * GetLinesFileMerge interleaves several open readers through a priority queue keyed on each
 * reader's current line. The WriteLinesDefer methods pass lines through unchanged while copying
 * them to a temp file or writer, so a file is only replaced when the caller finishes or disposes
 * the enumeration.
 */
#region Using

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Common.Collections;
using System.Collections;
#endregion

namespace Common.IO
{
    public static class FileEnum
    {    
        /// <summary>
        /// Extension form of GetLinesTextReader; the reader is never disposed here, so the caller
        /// keeps ownership of it.
        /// </summary>
        public static IEnumerable<string> EnumerateLines(this TextReader reader)
        {
            return GetLinesTextReader(reader);
        }

        /// <summary>
        /// The 256 KB buffer and SequentialScan hint suit one forward pass; FileShare.Read lets
        /// other readers open the file at the same time.
        /// </summary>
        public static IEnumerable<string> GetLines(string sFilename)
        {
            string strTemp;
            using (StreamReader sr = new StreamReader(
                new FileStream(sFilename, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024, FileOptions.SequentialScan)))
            {
                while ((strTemp = sr.ReadLine()) != null)
                {
                    yield return strTemp;
                }
            }
        }

        /// <summary>
        /// Groups consecutive lines into arrays of nref lines. For example, 7 lines with nref 3
        /// yield two arrays and then throw after the seventh line, because one line is left over.
        /// With nref 0, every line yields an empty array and nothing is thrown.
        /// </summary>
        public static IEnumerable<string[]> GetLines(string sFilename, int nref)
        {
            string[] rgstr = new string[nref];
            string[] rgstrRet;
            string strTemp;
            int i;
            int n = 0;
            using (StreamReader sr = new StreamReader(
                new FileStream(sFilename, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024, FileOptions.SequentialScan)))
            {
                n = 0;

                while ((strTemp = sr.ReadLine()) != null)
                {
                    if (n < nref)
                    {
                        rgstr[n++] = strTemp;
                    }

                    if (n == nref)
                    {
                        // A fresh array is copied out because rgstr is reused for the next group;
                        // yielding rgstr itself would overwrite arrays the caller still holds.
                        rgstrRet = new string[nref];
                        for (i = 0; i < nref; i++)
                        {
                            rgstrRet[i] = rgstr[i];
                        }
                        n = 0;
                        yield return rgstrRet;
                    }
                }
                // Leftover lines mean the line count is not a multiple of nref; the error surfaces
                // only after every complete group has been yielded.
                if (n > 0)
                {
                    throw new Exception(String.Format("ref file not a multiple of {0}", nref));
                }
            }
        }

        static public IEnumerable<string> GetLines(string sFilename, Encoding e)
        {
            string strTemp;
            using (StreamReader sr = new StreamReader(
                new FileStream(sFilename, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024, FileOptions.SequentialScan), e))
            {
                while ((strTemp = sr.ReadLine()) != null)
                {
                    yield return strTemp;
                }
            }
        }


        /// <summary>
        /// Unlike GetLinesMaybeGZ, whether to decompress comes from fCompressed, not from the file
        /// extension.
        /// </summary>
        static public IEnumerable<string> GetLines(string sFilename, Encoding e, bool fCompressed)
        {
            string strTemp;
            using (TextReader sr = GZHelper.OpenReader(sFilename, e, fCompressed))
            {
                while ((strTemp = sr.ReadLine()) != null)
                {
                    yield return strTemp;
                }
            }

        }


        /// <summary>
        /// Stops at the first null from ReadLine and leaves the reader open.
        /// </summary>
        static public IEnumerable<string> GetLinesTextReader(TextReader sr)
        {
            string strTemp;
            while ((strTemp = sr.ReadLine()) != null)
            {
                yield return strTemp;
            }
        }

        static public IEnumerable<string> GetLinesGZ(string sFilename, Encoding e)
        {
            string strTemp;

            using (TextReader sr = GZHelper.OpenReader(sFilename, e))
            {
                while ((strTemp = sr.ReadLine()) != null)
                {
                    yield return strTemp;
                }
            }
        }

        /// <summary>
        /// The choice is made eagerly at call time, but the chosen iterator still opens the file
        /// lazily. forceGz overrides the extension check, and the extension test ignores case, so
        /// ".GZ" also counts.
        /// </summary>
        static public IEnumerable<string> GetLinesMaybeGZ(string sFilename, Encoding e, bool forceGz)
        {
            if (forceGz || Path.GetExtension(sFilename).ToLower() == ".gz")
            {
                return GetLinesGZ(sFilename, e);
            }
            else
            {
                return GetLines(sFilename, e);
            }
        }

        static public IEnumerable<string> GetLinesMaybeGZ(string sFilename, Encoding e)
        {
            if (Path.GetExtension(sFilename).ToLower() == ".gz")
            {
                return GetLinesGZ(sFilename, e);
            }
            else
            {
                return GetLines(sFilename, e);
            }
        }

        static public IEnumerable<string> GetFilesMatchingPattern(string sPattern)
        {
            string sDirectory = Path.GetDirectoryName(sPattern);
            if (sDirectory == null || sDirectory.Length == 0)
            {
                sDirectory = ".";
            }
            return Directory.GetFiles(sDirectory, Path.GetFileName(sPattern));
        }

        /// <summary>
        /// Each result pairs a line with the index of the reader it came from. Readers that are
        /// empty at the start are never queued. The readers are not disposed here.
        /// </summary>
        public static IEnumerable<Pair<string, int>> GetLinesFileMerge(List<TextReader> rgSR)
        {
            PriorityQueue<LineAndFile> pqNext = new PriorityQueue<LineAndFile>();

            for (int i = 0; i < rgSR.Count; i++)
            {
                string s;

                if ((s = rgSR[i].ReadLine()) != null)
                {
                    pqNext.Add(new LineAndFile(s, i));

                }
            }
            while (pqNext.Count > 0)
            {
                // The next line from the same reader is queued before this one is yielded, so the
                // queue holds at most one line per reader.
                LineAndFile laf = pqNext.Dequeue();
                string s;

                if ((s = rgSR[laf.nFile].ReadLine()) != null)
                {
                    pqNext.Add(new LineAndFile(s, laf.nFile));
                }
                yield return new Pair<string, int>(laf.strLine, laf.nFile);
            }


        }

        /// <summary>
        /// Same interleaving as GetLinesFileMerge, but drops the reader index.
        /// </summary>
        public static IEnumerable<string> GetLinesMerge(List<TextReader> rgSR)
        {
            foreach (Pair<string, int> p in GetLinesFileMerge(rgSR))
            {
                yield return p.First;
            }
        }
        public class LineAndFile : IComparable<LineAndFile>
        {
            public string strLine;
            public int nFile;

            public LineAndFile(string s, int n)
            {
                this.strLine = s;
                this.nFile = n;
            }

            /// <summary>
            /// Arguments are swapped relative to ordinal order, so a line that sorts earlier ranks
            /// as greater. A queue that dequeues its greatest element therefore hands out lines in
            /// ascending ordinal order.
            /// </summary>
            public int CompareTo(LineAndFile obj)
            {
                return String.CompareOrdinal(obj.strLine, this.strLine);
            }
        }


        /// <summary>
        /// Output goes to a temp file first; Dispose decides whether that file replaces the target
        /// or is thrown away.
        /// </summary>
        private sealed class TempFileWithWriter : IDisposable
        {
            private string _tempOutput;
            private string _file;
            private bool _createOutput;

            public TextWriter Writer
            {
                get;
                private set;
            }

            public TempFileWithWriter(string file, Encoding encoding)
            {
                _file = file;
                _tempOutput = Path.GetTempFileName();
                this.Writer = encoding == null ? new StreamWriter(_tempOutput) : new StreamWriter(_tempOutput, false, encoding);
            }

            /// <summary>
            /// Once set, Dispose moves the temp file over the target instead of deleting it.
            /// </summary>
            public void SetCreateOutput()
            {
                _createOutput = true;
            }


            /// <summary>
            /// The writer is closed before the move so that buffered text is flushed and the temp
            /// file is released.
            /// </summary>
            public void Dispose()
            {
                Writer.Dispose();
                if (_createOutput)
                {
                    File.Delete(_file);
                    File.Move(_tempOutput, _file);
                }
                else
                {
                    File.Delete(_tempOutput);
                }

            }
        }

        public static IEnumerable<string> WriteLinesDefer(IEnumerable<string> lines, string file)
        {
            return WriteLinesDefer(lines, file, false, null);
        }

        public static IEnumerable<string> WriteLinesDefer(IEnumerable<string> lines, string file, bool allowPartial)
        {
            return WriteLinesDefer(lines, file, allowPartial, null);
        }

        /// <summary>
        /// Writes the lines to a temporary file.  As soon as the lines have been enumerated, the
        /// temp file is renamed into the desired file.  This allows multiple passes through a file.
        /// </summary>
        public static IEnumerable<string> WriteLinesDefer(IEnumerable<string> lines, string file, bool allowPartial, Encoding encoding)
        {
            using (var writer = new TempFileWithWriter(file, encoding))
            {             
                // With allowPartial, output is kept even if the caller stops early or an exception
                // ends the enumeration.
                if (allowPartial)
                {
                    writer.SetCreateOutput();
                }
                foreach (var line in lines)
                {
                    writer.Writer.WriteLine(line);
                    yield return line;
                }

                // Reached only when every line has been enumerated, so an abandoned enumeration
                // leaves the existing target file untouched. The replacement happens only when the
                // enumerator is disposed, which foreach does automatically.
                writer.SetCreateOutput();
            }
        }


        /// <summary>
        /// Writes the lines to the given writer as they are enumerated and disposes the
        /// writer once enumeration ends.
        /// </summary>
        public static IEnumerable<string> WriteLinesDefer(IEnumerable<string> lines, TextWriter writer)
        {
            // The finally block runs on normal completion, an early break, or an exception, as
            // long as the enumerator is disposed.
            try
            {
                foreach (var line in lines)
                {
                    writer.WriteLine(line);
                    yield return line;
                }
            }
            finally
            {
                if (writer != null)
                {
                    writer.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes eagerly and leaves the writer open, unlike the deferred overload.
        /// </summary>
        public static void WriteLines(IEnumerable<string> lines, TextWriter writer)
        {
            foreach (var line in lines)
            {
                writer.WriteLine(line);
            }
        }
    }

}
