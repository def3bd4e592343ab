/*
 * Reads a phrase table of delimiter-separated lines and turns each line either into a
 * OnePhrasePair or into an entry of a PhraseGroup. Both parsers split on OnePhrasePair.Div and
 * expect a source, a target and a field of four scores, with an optional field of three counts.
 * ParseProbs and ParseCounts check and fill those fields. GetPhrasePairs streams one pair per
 * accepted line. GetPhraseGroups threads the last group through the group parser, so consecutive
 * lines with the same source join one group. Lines that fail the field-count or count checks are
 * logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Common.IO;
using Common.Collections;
using Common.MT.PhraseExtraction;
using Common.Utils;
using Common.Text;

namespace Common.MT.PhrasalDecoder
{
    public class PhraseRHS
    {
        public string sTarget;
        public int nTargetCount;
        public int nJointCount;
        public float dFwdMLE;
        public float dRevMLE;
        public float dFwdModel1;
        public float dRevModel1;

        public PhraseRHS() { }

        /// <summary>
        /// Builds a placeholder target with both counts set to 1 and all four scores set to 1.
        /// </summary>
        public PhraseRHS(string s)
        {
            sTarget = s;
            nTargetCount = nJointCount = 1;
            dFwdMLE = dFwdModel1 = dRevMLE = dRevModel1 = (float)1;
        }
    }

    public class PhraseGroup
    {
        public string sSource;
        public int nSourceCount;
        public List<PhraseRHS> listRHS = new List<PhraseRHS>();
    }

    public class PhraseEnum
    {
        /// <summary>
        /// Needs at least four whitespace tokens, in the order forward MLE, reverse MLE, forward
        /// Model1, reverse Model1. Extra tokens are ignored. A token that is not a number makes
        /// double.Parse throw rather than returning false.
        /// </summary>
        private static bool ParseProbs(string sProbs, ref double dFwdMLE, ref double dRevMLE, ref double dFwdModel1, ref double dRevModel1)
        {
            string[] asProb = WhitespaceTokenize.TokenizeToArray(sProbs);
            if (asProb.Length < 4)
            {
                Logger.WriteLine("Bad line2: {0}", sProbs);
                return false;
            }
            dFwdMLE = double.Parse(asProb[0]);
            dRevMLE = double.Parse(asProb[1]);
            dFwdModel1 = double.Parse(asProb[2]);
            dRevModel1 = double.Parse(asProb[3]);
            return true;
        }

        /// <summary>
        /// Expects the source, target and joint counts. Example: "10 5 3" passes. "2 5 3" fails
        /// because the joint count 3 exceeds the source count 2. Any zero count also fails.
        /// </summary>
        private static bool ParseCounts(string sCounts, ref int nSourceCount, ref int nTargetCount, ref int nJointCount)
        {
            string[] asCount = WhitespaceTokenize.TokenizeToArray(sCounts);
            if (asCount.Length < 3)
            {
                Logger.WriteLine("Bad line3: {0}", sCounts);
                return false;
            }
            nSourceCount = int.Parse(asCount[0]);
            nTargetCount = int.Parse(asCount[1]);
            nJointCount = int.Parse(asCount[2]);
            if (nSourceCount == 0 || nTargetCount == 0 || nJointCount == 0)
            {
                Logger.WriteLine("Bad line4: {0}", sCounts);
                return false;
            }
            if (nSourceCount < nJointCount || nTargetCount < nJointCount)
            {
                Logger.WriteLine("Bad line5: {0}", sCounts);
                return false;
            }
            return true;
        }

        public static OnePhrasePair ParsePhraseLine(string sPhraseLine)
        {
            // Empty entries are removed, so two adjacent delimiters produce no field and the later
            // fields shift left.
            string[] parts = sPhraseLine.Split(new string[] { OnePhrasePair.Div }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3
                || string.IsNullOrWhiteSpace(parts[0].Trim())
                || string.IsNullOrWhiteSpace(parts[1].Trim()))
            {
                Logger.WriteLine("Bad line1: {0}", sPhraseLine);
                return null;
            }
            OnePhrasePair phr = new OnePhrasePair(parts[0].Trim(), parts[1].Trim());
            if (!ParseProbs(parts[2], ref phr.dFwdMLE, ref phr.dRevMLE, ref phr.dFwdModel1, ref phr.dRevModel1))
            {
                return null;
            }
            // ParseCounts rejects zeros, so all-zero counts can only come from a line without a
            // count field.
            if (parts.Length >= 4)
            {
                if (!ParseCounts(parts[3], ref phr.iSource, ref phr.iTarget, ref phr.iJoint))
                {
                    return null;
                }
            }
            else
            {
                phr.iSource = 0;
                phr.iTarget = 0;
                phr.iJoint = 0;
            }

            phr.sAlign = new Dictionary<string, int>();
            phr.sOrient = new Dictionary<Orientation, int>();

            // The fifth field holds alignment strings with counts. A string that appears more than
            // once has its counts summed.
            if (parts.Length >= 5)
            {
                //get the correct count of the align
                foreach (Pair<int, string> kv in PhraseTableBuilder.ParseAlign(parts[4]))
                {
                    string alignString = kv.Second;
                    if (!phr.sAlign.ContainsKey(alignString))
                        phr.sAlign[alignString] = 0;
                    phr.sAlign[alignString] += kv.First;
                }
            }
            // The sixth field uses the same parser, but each key must be an integer. It is
            // narrowed to a byte and cast to Orientation, and a non-integer key makes int.Parse
            // throw.
            if (parts.Length >= 6)
            {
                //get the correct count of the orientation
                foreach (Pair<int, string> kv in PhraseTableBuilder.ParseAlign(parts[5]))
                {
                    int nOrient = int.Parse(kv.Second);
                    Orientation orientation = (Orientation)(byte)nOrient;
                    if (!phr.sOrient.ContainsKey(orientation))
                        phr.sOrient[orientation] = 0;
                    phr.sOrient[orientation] += kv.First;
                }
            }
            if (parts.Length >= 7)
            {
                phr.re = parts[6] as string;
            }
            return phr;
        }

        /// <summary>
        /// Lazy: the file is read only as the caller enumerates, and lines the parser rejects are
        /// skipped.
        /// </summary>
        public static IEnumerable<OnePhrasePair> GetPhrasePairs(string sFilename)
        {
            foreach (var sPhraseLine in FileEnum.GetLinesMaybeGZ(sFilename, Encoding.UTF8))
            {
                OnePhrasePair phr = ParsePhraseLine(sPhraseLine);
                if (phr == null)
                    continue;
                yield return phr;
            }
        }

        /// <summary>
        /// Parse one phrase table line and add it to <paramref name="phrPrev"/> when the source phrase is the same,
        /// otherwise start a new PhraseGroup. A bad line leaves <paramref name="phrPrev"/> as the result.
        /// </summary>
        private static PhraseGroup ParsePhraseLine(PhraseGroup phrPrev, string sPhraseLine)
        {
            string[] parts = sPhraseLine.Split(new string[] { OnePhrasePair.Div }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3 || string.IsNullOrWhiteSpace(parts[0].Trim()) || string.IsNullOrWhiteSpace(parts[1].Trim()))
            {
                Logger.WriteLine("Bad line1: {0}", sPhraseLine);
                return phrPrev;
            }
            // A new group starts when there is no previous group or the trimmed source differs.
            // Otherwise the line's target is appended to the previous group object itself.
            PhraseGroup phrg;
            if (phrPrev == null || phrPrev.sSource != parts[0].Trim())
            {
                phrg = new PhraseGroup();
                phrg.sSource = parts[0].Trim();
            }
            else
            {
                phrg = phrPrev;
            }
            PhraseRHS phr = new PhraseRHS();
            phr.sTarget = parts[1].Trim();
            double dFwdMLE = 0, dRevMLE = 0, dFwdModel1 = 0, dRevModel1 = 0;
            if (!ParseProbs(parts[2], ref dFwdMLE, ref dRevMLE, ref dFwdModel1, ref dRevModel1))
            {
                return phrPrev;
            }
            phr.dFwdMLE = (float)dFwdMLE;
            phr.dRevMLE = (float)dRevMLE;
            phr.dFwdModel1 = (float)dFwdModel1;
            phr.dRevModel1 = (float)dRevModel1;
            if (parts.Length >= 4)
            {
                // The source count is stored on the group, so each parsed line of a group
                // overwrites it.
                if (!ParseCounts(parts[3], ref phrg.nSourceCount, ref phr.nTargetCount, ref phr.nJointCount))
                {
                    return phrPrev;
                }
            }
            else
            {
                phrg.nSourceCount = 0;
                phr.nTargetCount = 0;
                phr.nJointCount = 0;
            }
            phrg.listRHS.Add(phr);
            return phrg;
        }

        /// <summary>
        /// Input a list of text lines from one phrase table.
        /// Group consecutive lines with the same source phrase as one PhraseGroup object.
        /// Output the PhraseGroup objects one at a time, using iterator.
        /// </summary>
        public static IEnumerable<PhraseGroup> GetPhraseGroups(string sFilename)
        {
            PhraseGroup phrPrev = null;
            foreach (var sPhraseLine in FileEnum.GetLinesMaybeGZ(sFilename, Encoding.UTF8))
            {
                PhraseGroup phrNew = ParsePhraseLine(phrPrev, sPhraseLine);
                // A group is finished only when the parser returns a different object than
                // phrPrev. Getting the same object back means the line joined the group or was
                // rejected. Lines with the same source must therefore be contiguous, and a source
                // that reappears later starts a second group. While no group exists yet, the
                // result simply becomes the current group, and it stays null after a bad first
                // line.
                if (phrNew == phrPrev || phrPrev == null)
                {
                    phrPrev = phrNew;
                    continue;
                }
                else
                {
                    yield return phrPrev;
                    phrPrev = phrNew;
                }
            }
            // The last group is never followed by a differing line, so it is emitted after the
            // loop. An empty file, or one with only bad lines, yields nothing.
            if (phrPrev != null)
            {
                yield return phrPrev;
            }
        }
    }
}
