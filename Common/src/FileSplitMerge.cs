/*
 * Splits a text file line by line into several files and merges averaged feature lines back, using
 * the encoding, separator and settings held in the GV instance given to the constructor. SplitFile
 * deals lines out round-robin. ProbFileMerge walks a file in which lines for the same source and
 * target are adjacent, summing their feature columns and dividing by a fixed count. Both read with
 * the encoding detected from the input's byte-order mark and write through FileWriter in overwrite
 * mode.
 */
using System;
using System.IO;

namespace BelviNex
{
    class FileSplitMerge
    {
        GV gv = null;
        public FileSplitMerge(GV _gv)
        {
            gv = _gv;
        }
        public void SplitFile(string inFile,int numFiles)
        {
             StreamReader sr = new StreamReader(inFile, FileEncoding.GetFileEncoding(inFile, gv.defaultEncoding));


             FileWriter[] outFiles = new FileWriter[numFiles];
             for (int i = 0; i < numFiles; i++)
             { 
                 // Output i is named by appending i to the input path, such as corpus.txt0 and
                 // corpus.txt1; false overwrites any existing file.
                 outFiles[i] = new FileWriter(inFile+i,false,gv.defaultEncoding);
             }
             int index = 0;
             while (!sr.EndOfStream)
             {
                 string line = sr.ReadLine();
                 outFiles[index%numFiles].WriteLine(line);
                 index++;
             }

             for (int i = 0; i < numFiles;i++)
                 outFiles[i].Close();
             sr.Close();
        }

        public void ProbFileMerge(string inFile,int numForAvg,string outFile)
        {
            // Only consecutive lines are combined, so equal source/target pairs must be adjacent,
            // for example after sorting; a pair that reappears later starts a new output line.
            StreamReader sr = new StreamReader(inFile, FileEncoding.GetFileEncoding(inFile, gv.defaultEncoding));
            FileWriter fw = new FileWriter(outFile, false, gv.defaultEncoding);
            // Holds the running feature sums for the current pair, with room for 512 features.
            float[] prob = new float[512];
            int numFeatures = 4;
            bool ifFirst = true;
            string src = "";
            string tgt = "";
            while (!sr.EndOfStream)
            {
                string rs = sr.ReadLine().Trim();
                string[] items = rs.Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.RemoveEmptyEntries);
                // Lines with fewer than three separator-delimited parts are skipped without
                // producing output.
                if (items.Length >=3)
                {
                    string thisSrc = items[0].Trim();
                    string thisTgt = items[1].Trim();
                    string[] featureItems = items[2].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    numFeatures = featureItems.Length;
                    if (ifFirst == true)
                    {
                        // Parse errors are swallowed, so a bad number leaves that column and the
                        // ones after it holding whatever they held before.
                        try
                        {
                            for (int i = 0; i < numFeatures; i++)
                            {
                                prob[i] = float.Parse(featureItems[i]);
                            }
                        }
                        catch
                        { 
                        }
                        ifFirst = false;
                        src = thisSrc;
                        tgt = thisTgt;
                    }
                    else
                    {
                        if (thisSrc.Equals(src) && thisTgt.Equals(tgt)) 
                        {
                            try
                            {
                                for (int i = 0; i < numFeatures; i++)
                                {
                                    prob[i] += float.Parse(featureItems[i]);
                                }
                            }
                            catch
                            { 
                            }
                        }
                        else
                        {
                            // Each sum is divided by numForAvg, not by the number of lines seen.
                            // For example, lines with 0.2 and 0.4 for one pair and numForAvg 2
                            // give 0.3, while a pair seen once with 0.4 gives 0.2. Each value is
                            // preceded by a space.
                            string strToOutput = src + gv.PhraseSeperator + tgt+gv.PhraseSeperator;
                            for (int i = 0; i < numFeatures; i++)
                            {
                                strToOutput = strToOutput + " " + (prob[i] / numForAvg).ToString();
                            }
                            fw.WriteLine(strToOutput);
                            src = thisSrc;
                            tgt = thisTgt;
                            try
                            {
                                for (int i = 0; i < numFeatures; i++)
                                {
                                    prob[i] = float.Parse(featureItems[i]);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            // Writes out the last pair, which the loop emits only when a different pair follows;
            // nothing is written if no valid line was read.
            if (!string.IsNullOrEmpty(src) && !string.IsNullOrEmpty(tgt))
            {
                string strToOutput = src + gv.PhraseSeperator + tgt+gv.PhraseSeperator;
                for (int i = 0; i < numFeatures; i++)
                {
                    strToOutput = strToOutput +" " +(prob[i] / numForAvg).ToString();
                }
                fw.WriteLine(strToOutput);
                
            }
            sr.Close();
            fw.Close();

        }
    }
}
