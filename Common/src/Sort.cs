/*
 * Sorts the lines of a text file in ordinal order, either entirely in memory or as an external
 * merge sort, using the encoding, folder and memory settings from the GV instance. Files under the
 * size threshold are read, sorted and written in one pass. Larger files are cut into chunks that
 * fit the per-thread memory budget; each chunk is sorted and written to a GUID-named temporary
 * file. MergeSortedFiles then merges those runs into the output, after which the temporary files
 * are deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelviNex
{
    class Sort
    {
        GV gv = null;
        /// <summary>
        /// The per-thread memory budget in bytes, set in the constructor.
        /// </summary>
        private ulong _memSizeForSort;
        private long _sortUnitSize = 500000000; // 500 M Bytes
        public Sort(GV _gv)
        {
            gv = _gv;
            // For example, a buffer size of 1,000,000,000 with 4 threads gives a budget of
            // 250,000,000 for each sorter.
            _memSizeForSort = gv.WinSortMemoryBufferSize /( ulong)gv.NumThread;
        }


        public void sort(string FileInput, string FileOutput)
        {
            List<string> SortFileNames = new List<string>();
            FileInfo fi = new FileInfo(FileInput);
            // Inputs below 500,000,000 bytes on disk are sorted entirely in memory, whatever
            // _memSizeForSort is.
            if (fi.Length < _sortUnitSize)
            {
                StreamReader sr = new StreamReader(FileInput, FileEncoding.GetFileEncoding(FileInput, gv.defaultEncoding), false);
                List<string> lines = new List<string>();
                while (!sr.EndOfStream)
                {
                    lines.Add(sr.ReadLine());
                }
                sr.Close();
                // Ordinal comparison is used here, in the chunk path and in the merge, so both
                // paths produce the same order.
                lines.Sort(StringComparer.Ordinal);
                FileWriter fw = new FileWriter(FileOutput, false, this.gv.defaultEncoding);
                foreach (string line in lines)
                {
                    fw.WriteLine(line);
                }

                fw.Close();
            }
            else
            {
                string line = "";
                ulong CurFileLength = 0;
                {
                    List<string> currLines = new List<string>();
                    DirectoryInfo tmpdi = null;
                    // An empty TempSortFolder sends chunks to the current directory, and a missing
                    // folder is created.
                    if (!this.gv.TempSortFolder.Equals(""))
                    {
                        tmpdi = new DirectoryInfo(this.gv.TempSortFolder);
                    }
                    else
                    {
                        tmpdi = new DirectoryInfo(Directory.GetCurrentDirectory());
                    }
                    if (!tmpdi.Exists)
                    {
                        tmpdi.Create();
                    }
                    {

                        StreamReader sr = new StreamReader(FileInput, FileEncoding.GetFileEncoding(FileInput, this.gv.defaultEncoding), false);
                        {
                            while (!sr.EndOfStream)
                            {

                                
                                {
                                    line = sr.ReadLine();
                                    currLines.Add(line);
                                    CurFileLength += (ulong)line.Length;
                                    // line.Length counts UTF-16 chars, two bytes each, so doubling
                                    // it approximates the chunk's in-memory text size. With a
                                    // 250,000,000 budget, a chunk is flushed once it passes
                                    // 125,000,000 characters; line terminators are not counted.
                                    // The flush happens after a line is added, so every run file
                                    // holds at least one line.
                                    if (CurFileLength*2 > _memSizeForSort)
                                    {
                                        //we use ordinal comparison since the speed will be faster
                                        currLines.Sort(StringComparer.Ordinal);
                                        // Each chunk gets a new GUID name, giving every run its
                                        // own file in the folder.
                                        string filename = Path.Combine(tmpdi.FullName, Guid.NewGuid().ToString());
                                        SortFileNames.Add(filename);
                                        //store current write lines in memory to the files
                                        FileWriter fw = new FileWriter(filename, false, this.gv.defaultEncoding);
                                        for (int i = 0; i < currLines.Count; i++)
                                        {
                                            fw.WriteLine(currLines[i] );
                                        }
                                        fw.Close();
                                        currLines.Clear();
                                        CurFileLength = 0;
                                    }
                                
                                }
                            }
                                //here start the final merge
                            if (currLines.Count > 0)
                            {
                                // Lines left after the last flush form the final run; if the input
                                // ended exactly at a flush, nothing is left and no extra file is
                                // made.
                                currLines.Sort(StringComparer.Ordinal);
                                string filename = Path.Combine(tmpdi.FullName, Guid.NewGuid().ToString());
                                SortFileNames.Add(filename);
                                //store current write lines in memory to the files
                                FileWriter fw = new FileWriter(filename, false, this.gv.defaultEncoding);
                                for (int i = 0; i < currLines.Count; i++)
                                {
                                    fw.WriteLine(currLines[i]);
                                }
                                fw.Close();
                                currLines.Clear();
                            }
                        }
                        sr.Close();
                           
                        // Temporary runs are deleted only after the merge returns, so an exception
                        // during merging leaves them on disk.
                        MergeSortedFiles(SortFileNames, FileOutput);
                        
                        foreach (string sortFile in SortFileNames)
                        {
                            File.Delete(sortFile);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// A k-way merge: buf maps each pending line, in ordinal order, to the indices of the runs
        /// whose current line it is, so equal lines from several runs share one entry.
        /// </summary>
        public void MergeSortedFiles(List<string> mergedFileList, string FileOutput)
            {
                FileWriter fw = new FileWriter(FileOutput, false, this.gv.defaultEncoding);
                StreamReader[] sr = new StreamReader[mergedFileList.Count];
                for (int i = 0; i < mergedFileList.Count; i++)
                {
                    sr[i] = new StreamReader(mergedFileList[i], FileEncoding.GetFileEncoding(mergedFileList[i], this.gv.defaultEncoding), false);
                }

                SortedList<string, List<int>> buf = new SortedList<string, List<int>>(StringComparer.Ordinal);
                string line = "";
                // Fills buf with the first line of each run; the runs written by sort each hold at
                // least one line.
                for (int i = 0; i < sr.Length; i++)
                {
                    line = sr[i].ReadLine();
                    if (buf.ContainsKey(line))
                    {
                        buf[line].Add(i);
                    }
                    else
                    {
                        List<int> fileNumels = new List<int>();
                        fileNumels.Add(i);
                        buf[line] = fileNumels;
                    }
                }

                while (buf.Count > 0)
                {
                    // The smallest key is written once for each run that holds it, which keeps
                    // duplicates. For example, runs whose current lines are b, b and a output a
                    // first and then b twice.
                    string min = buf.Keys[0];
                    
                    List<int> minIE = buf[min];
                    foreach(int tmp in minIE)
                    {
                        fw.WriteLine(min);
                    }
                    // The entry is removed before the runs advance, so a run whose next line
                    // equals the one just written adds a fresh entry, and that duplicate is
                    // written on a later pass.
                    buf.RemoveAt(0);
                    foreach (int currFileIndex in minIE)
                    {
                        // An exhausted run simply stops contributing; the loop ends once every run
                        // is drained and buf is empty.
                        if (!sr[currFileIndex].EndOfStream)
                        {
                            line = sr[currFileIndex].ReadLine();
                            if (buf.ContainsKey(line))
                            {
                                buf[line].Add(currFileIndex);
                            }
                            else
                            {
                                List<int> fileNumels = new List<int>();
                                fileNumels.Add(currFileIndex);
                                buf[line] = fileNumels;
                            }
                        }
                    }
                }

                foreach (StreamReader sSR in sr)
                    sSR.Close();
                fw.Close();
            }
    }
}
