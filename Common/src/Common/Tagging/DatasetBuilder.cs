/*
 * Builds a BinaryFeatureDataset for tagging from every file that matches a pattern. Each token of
 * each tagged line becomes one event, whose target is the token's tag and whose features come from
 * the FeatureExtractor, given a window of neighbouring tags. When the count cutoff is positive, a
 * first pass counts every feature, and the second pass drops features seen fewer times than the
 * cutoff, except those starting with "w+0|". ExtractFeatures is an iterator, so its files are read
 * only as the returned sequence is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Tagging
{
    using Common.Collections;
    using Common.IO;
    using Common.Utils;
    using Common.MachineLearning;

    public class DatasetBuilder
    {
        private class BinaryFeatureEvent : IBinaryFeatureEvent
        {
            public List<string> lsFeatures = new List<string>();
            public string sTarget;

            public IEnumerable<string> Features { get { return lsFeatures; } }
            public string Target { get { return sTarget; } }

        }

        public static BinaryFeatureDataset CreateDataset(string sFilespec, FeatureExtractor fe, int iCountCutoff)
        {
            // Stays null unless the cutoff is positive, because only then is the counting pass
            // run.
            Counter<string> cFeats = null  ;
            if (iCountCutoff > 0)
            {
                using (var tmr = new Timer("Selecting features"))
                {
                    cFeats = CountFeatures(sFilespec, fe);
                }
            }

            return new BinaryFeatureDataset(ExtractFeatures(sFilespec, fe, iCountCutoff, cFeats));
        }

        private static Counter<string> CountFeatures(string sFilespec, FeatureExtractor fe)
        {
            Counter<string> cFeats = new Counter<string>();

            foreach (var s in FileEnum.GetFilesMatchingPattern(sFilespec))
            {
                foreach (var line in FileEnum.GetLines(s))
                {
                    TaggedSequence ts = new TaggedSequence(line);
                    int i;
                    for (i = 0; i < ts.TokenSequence.Count; i++)
                    {
                        foreach (var sFeat in GetFeatures(ts, i, fe))
                        {
                            cFeats.Increment(sFeat);
                        }
                    }
                }
            }

            return cFeats;
        }

        /// <summary>
        /// Builds the LeftTagContext + RightTagContext + 1 tags centred on position i, using [PRE]
        /// and [POST] beyond the sequence ends. For example, with a left context of 2, a right
        /// context of 1 and i = 0 in three tags, positions -2, -1, 0 and 1 give [PRE], [PRE], t0
        /// and t1. LeftTagContext is passed as the index of position i within that window.
        /// </summary>
        private static IEnumerable<string> GetFeatures(TaggedSequence ts, int i, FeatureExtractor fe)
        {
            string[] rgsTag = new string[fe.LeftTagContext + fe.RightTagContext + 1];
            for (int j = 0; j < fe.LeftTagContext + fe.RightTagContext + 1; j++)
            {
                int iTag = i + j - fe.LeftTagContext;
                rgsTag[j] = (iTag < 0) ? "[PRE]" : ((iTag >= ts.TagSequence.Count) ? "[POST]" : ts.TagSequence[iTag]);
            }

            return fe.GetFeatures(ts.TokenSequence, i, rgsTag, fe.LeftTagContext);
        }


        private static IEnumerable<IBinaryFeatureEvent> ExtractFeatures(string sFilespec, FeatureExtractor fe, int iCountCutoff, Counter<string> cFeats)
        {
            foreach (var sFilename in FileEnum.GetFilesMatchingPattern(sFilespec))
            {
                foreach (var line in FileEnum.GetLines(sFilename))
                {
                    TaggedSequence ts = new TaggedSequence(line);
                    for (int i = 0; i < ts.TokenSequence.Count; i++)
                    {
                        BinaryFeatureEvent ev = new BinaryFeatureEvent();
                        ev.sTarget = ts.TagSequence[i];

                        foreach (var sFeat in GetFeatures(ts, i, fe))
                        {
                            // A feature is kept when no cutoff applies, when its count from the
                            // first pass reaches the cutoff, or when it has the "w+0|" prefix.
                            if (iCountCutoff == 0 ||
                                cFeats[sFeat] >= iCountCutoff ||
                                sFeat.StartsWith("w+0|"))
                            {
                                ev.lsFeatures.Add(sFeat);
                            }
                        }

                        yield return ev;
                    }
                }
            }
        }
    }
}
