/*
 * Tallies how often each orientation index occurs for each phrase length in a phrase table, then
 * writes those tallies as a backoff table. GatherParams splits each line on the phrase-pair
 * delimiter and uses the token count of the second field as the length key. It counts the
 * orientation indices listed in the sixth field. It then prints one row per orientation, with one
 * column per length from 1 to the longest length seen.
 */
using System;
using System.IO;
using System.Text;
using Common.Collections;
using Common.Utils;
using Common.IO;
using Common.Parallel;
using Common.Text;
using Common.MT.WordAlignment;

namespace Common.MT.PhraseExtraction
{
    public class SmoothReordering
    {
        public enum BackoffType
        {
            BackoffByLength
        }

        public static void GatherParams(string sPhraseTable, string sBackoffParams, bool fCompressedInput)
        {
            // and also the counts with more detailed classification
            AutoInitDict<int, int[]> hashState = new AutoInitDict<int, int[]>(
                delegate { return new int[12]; });

            using (Timer t = new Timer("Gathering counts"))
            {
                foreach (string sLine in FileEnum.GetLines(sPhraseTable, Encoding.UTF8, fCompressedInput))
                {
                    string[] rgs = sLine.Split(PhrasePairInfo.s_Delimiter, StringSplitOptions.None);
                    // Lines whose second field is blank are logged and skipped before any
                    // counting.
                    if (rgs[1].Trim().Length == 0)
                    {
                        Logger.WriteLine("bad line: " + sLine);
                        continue;
                    }
                    foreach (string s2 in rgs[5].Split(' '))
                    {
                        // Each token has the form a:b and only b is kept as the orientation, so
                        // "0:2 1:2" on a line whose second field has three tokens adds 2 to slot 2
                        // of length 3's array.
                        string[] rgs2 = s2.Split(new char[] { ':' });
                        int.Parse(rgs2[0]);
                        int iState = int.Parse(rgs2[1]);
                        hashState[WhitespaceTokenize.TokenCount(rgs[1])][iState]++;
                    }
                }
            }

            int iMaxLen = 0;
            foreach (int i in hashState.Keys)
            {
                iMaxLen = Math.Max(i, iMaxLen);
            }

            using (StreamWriter swOut = new StreamWriter(sBackoffParams))
            {
                swOut.WriteLine(BackoffType.BackoffByLength);
                for (Orientation iState = Orientation.mono_Follows; ((byte)iState) <= ((byte)Orientation.Max); iState++)
                {
                    swOut.Write("{0,-30}", iState);
                    for (int len = 1; len <= iMaxLen; len++)
                    {
                        swOut.Write("{0,12}", hashState[len][(int)iState].ToString());
                    }
                    swOut.WriteLine();
                }
            }
        }


    }
}
