/*
 * Trains and runs a monotone phrase-based decoder that maps a spelled source string to a target
 * string. AlignTrainingFile turns tab-separated pairs into PhraseAligner output, and
 * BuildTrainingSetAndTTable turns those alignments into derivations and a pruned translation
 * table. Train fits a discriminative feature handler with perceptron or Pegasos updates and keeps
 * the averaged model with the best dev accuracy; TrainJointNgram uses a JointNgramHandler language
 * model instead. Train, TrainJointNgram or Load must set m_dec before Decode can run, and m_voc is
 * the single vocabulary behind all tokenization, tables and handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Common.IO;
using Common.MT.WordAlignment;
using Common.Collections;
using Common.Utils;
using Common.PerceptronUtil;

using Common.Text;

namespace Common.Morph
{
    /// <summary>
    /// This decoder do an alignment of a tweet to its normalized form, so basically it
    /// aligns letters to English words, like ArabicBuckwalter:v v a l d e ==> how are you
    /// </summary>
    public class L2PDecoder
    {
        /// <summary>
        /// iPhraseLen caps source phrase length for alignment, pruning and decoding. iSrcCon and
        /// iTgtCon are the context widths handed to the feature handler, and iBeam sizes the
        /// decoders built in Train and TrainJointNgram.
        /// </summary>
        public L2PDecoder(int iPhraseLen, int iSrcCon, int iTgtCon, int iBeam)
        {
            m_iPhraseLen = iPhraseLen;
            m_iSrcCon = iSrcCon;
            m_iTgtCon = iTgtCon;
            m_iBeam = iBeam;
        }

        /// <summary>
        /// Takes the file and converts it into the format required by
        /// PhraseAligner, then runs the alignment
        /// 
        /// Input File Format:
        /// 
        ///     source\ttarget
        ///     Abarims\ta b a r i m i s
        ///     Aberdeen\ta b e r d e e n
        /// 
        /// The expected output format of the PhraseAligner is:
        /// 
        ///     b a r i m i ==> [Abarims] ||| a b a r i m i s ||| 1
        ///     b e r d ==> [Aberdeen] ||| a b e r d e e n ||| 0.999999999984654
        /// 
        /// </summary>
        public void AlignTrainingFile(string sInput, string sOutput, int iNumIterations)
        {
            // The aligner takes parallel files, so each line is split at its tab into a source
            // file and a target file next to the input. A line without a tab makes rgs[1] throw.
            string sAlignSrcFile = sInput + ".tmpsrc";
            string sAlignTgtFile = sInput + ".tmptgt";
            using (TextWriter twSrc = new StreamWriter(sAlignSrcFile))
            using (TextWriter twTgt = new StreamWriter(sAlignTgtFile))
            {
                foreach (string s in FileEnum.GetLines(sInput))
                {
                    string[] rgs = s.Split(new char[] {'\t'});
                    twSrc.WriteLine(rgs[0]);
                    twTgt.WriteLine(rgs[1]);
                }
            }

            PhraseAligner.Train(sAlignSrcFile, sAlignTgtFile, sOutput, iNumIterations, 0.000001, "PredictSourceThenTarget", 
                true, 0.0000000001, m_iPhraseLen, m_iPhraseLen, 10, true, null);

            if (File.Exists(sOutput))
                File.Delete(sOutput);
            // The aligner's result sits in a file named from the output path and iteration count,
            // for example out.txt.joint_align_5 for five iterations. It is copied over sOutput,
            // and then the temporary inputs are removed.
            File.Copy(string.Format("{0}.joint_align_{1}", sOutput, iNumIterations), sOutput);
            if (File.Exists(sAlignSrcFile))
                File.Delete(sAlignSrcFile);
            if (File.Exists(sAlignTgtFile))
                File.Delete(sAlignTgtFile);
        }

        private List<Derivation> BuildTrainingSetAndTTable(string sTrainFile, int iMaxPhraseLen, IFeatureHandler fh)
        {
            List<Derivation> ldTrain = new List<Derivation>();
            
            IVocab v = m_voc;
            foreach (string s in FileEnum.GetLines(sTrainFile))
            {
                // Only lines containing an arrow and brackets, as in aligner output, are read.
                // Each is lowercased before parsing, and derivations with a source phrase longer
                // than the cap are skipped.
                if (!s.Contains("==>") || !s.Contains("[") || !s.Contains("]"))
                    continue;
                Derivation d = new Derivation();
                d.ReadFromAlign(s.ToLower(), fh);
                if (d.LongestSrcPhrase() > iMaxPhraseLen)
                    continue;
                ldTrain.Add(d);
            }

            int iLt = 2;

            m_ttable = new TranslationTable(v);
            Dictionary<Pair<Phrase, Phrase>, int> dictCounts = m_ttable.LoadFromDerivations(ldTrain);
            int iPreCountSize = dictCounts.Count, iPreDevSize = ldTrain.Count;
            // The table is built once to get operation counts, and the derivations are pruned
            // against those counts with threshold 2. The table is then rebuilt from the survivors,
            // so it holds only operations that remain in training; the log reports how many
            // operations and derivations were lost.
            ldTrain = TranslationTable.PruneDerivationList(dictCounts, ldTrain, iLt);
            m_ttable = new TranslationTable(v);
            dictCounts = m_ttable.LoadFromDerivations(ldTrain);
            Logger.WriteLine("Pruning with Lt={0} results in {1} lost ops and {2} lost derivations", iLt, iPreCountSize - dictCounts.Count, iPreDevSize - ldTrain.Count);

            return ldTrain;
        }

        private List<Pair<string, string>> BuildDevSet(string sDevFile)
        {
            List<Pair<string, string>> lp = new List<Pair<string, string>>();
            foreach (string s in FileEnum.GetLines(sDevFile))
            {
                // Empty fields are removed, so doubled tabs do not shift columns. A line with
                // fewer than two non-empty fields throws on rgsSrcTarg[1].
                string[] rgsSrcTarg = s.Split(new char[] {'\t'}, StringSplitOptions.RemoveEmptyEntries);
                string sArabicWithSpaces = rgsSrcTarg[0];
                string sRomanishWithSpaces = rgsSrcTarg[1];
                lp.Add(new Pair<string, string>(sArabicWithSpaces, sRomanishWithSpaces));
            }

            return lp;
        }
        

        public double Train(string sTrainFile, string sDevFile, int iMaxPercepIt, double dLambda, string sFeatSet)
        {
            IVocab v = m_voc;
            int iMaxPhraseLen = m_iPhraseLen;
            // A positive lambda selects Pegasos updates with that value; zero or negative selects
            // plain perceptron updates.
            bool bMira = dLambda > 0;
            double dBestAccuracy;
            Logger.LogFileName = string.Format(@"train_{0}_{1}_{2}_{3}.log", iMaxPercepIt, m_iSrcCon, m_iTgtCon, dLambda);
            using (Timer t1 = new Timer(string.Format("Training with cw={0},lm={1}", m_iSrcCon, m_iTgtCon)))
            {

                FeatureHandler fh;
                if (bMira)
                {

                    Logger.WriteLine("Pegasos updates with lambda = {0}", dLambda);
                    m_fh = fh = new FeatureHandler(m_iSrcCon, m_iTgtCon, false, dLambda, m_voc);
                }
                else
                {
                    Logger.WriteLine("Perceptron updates");
                    m_fh = fh = new FeatureHandler(m_iSrcCon, m_iTgtCon, false, "null", null, m_voc);
                }
                fh.IncludeOpCounts = false;

                if (!string.IsNullOrEmpty(sFeatSet))
                    fh.FixFeatures(sFeatSet);

                List<Derivation> ldTrain = BuildTrainingSetAndTTable(sTrainFile, iMaxPhraseLen, fh);
                TranslationTable tt = m_ttable;
                List<Pair<string, string>> ldDev = BuildDevSet(sDevFile);

                Logger.WriteLine("Read in {0} training alignments, and {1} development", ldTrain.Count, ldDev.Count);

                // Make the decoder - score with the feature handler - once per iteration
                MonoDecoder dec = new MonoDecoder(iMaxPhraseLen, tt, fh, m_iBeam, v);

                // Go for the iterations
                FeatureHandler fhBest = fh;
                int iBestAccuracy = 0, iBestItNum = 0, iTotal;
                Dictionary<int, bool> dictVisited = new Dictionary<int,bool>();
                for (int iIteration = 0; iIteration < iMaxPercepIt; iIteration++)
                {
                    using (Timer t2 = new Timer("Perceptron iteration " + iIteration))
                    {
                        int iCorrectlyPred = 0, iNumTrainEx = 0;

                        for (int iTrainIndex = 0; iTrainIndex < ldTrain.Count; iTrainIndex++)
                        {
                            // Each iteration draws ldTrain.Count indices with replacement from a
                            // generator seeded with 1, so some examples repeat and others are
                            // skipped, and the sequence is the same on every run. dictVisited is
                            // never cleared, so its logged count is cumulative across iterations.
                            int iSelectedChoice = m_rand.Next(ldTrain.Count);
                            if (!dictVisited.ContainsKey(iSelectedChoice))
                                dictVisited.Add(iSelectedChoice, true);
                            Derivation dGold = ldTrain[iSelectedChoice];
                            try
                            {
                                // The two best derivations are requested so the runner-up is
                                // available for the margin check. dec scores with fh itself, so
                                // updates from earlier examples already affect later decodes.
                                List<Derivation> ldDecode = dec.NBestDecode(dGold.SourceSent(), 2);
                                Derivation dBest = ldDecode[0];
                                if (dBest.Equals(dGold))
                                {

                                    // In Pegasos mode, a correct best that beats the runner-up by
                                    // less than 1.0 is swapped for the runner-up, so the update
                                    // still acts on a close competitor; the example still counts
                                    // as correct. In perceptron mode a correct best gives gold and
                                    // best vectors from the same derivation.
                                    if (bMira && dBest.Score() - ldDecode[1].Score() < 1.0)
                                        dBest = ldDecode[1];
                                    iCorrectlyPred++;
                                }
                                IntFeatureVector vGoldFeatures = fh.GetIntFeatures(dGold);
                                IntFeatureVector vBestFeatures = fh.GetIntFeatures(dBest);
                                fh.Update(vBestFeatures, vGoldFeatures);    // Running sums = good, pull out of bad - sign is important
                            }
                            catch (Exception e)
                            {
                                // Any failure in decoding or updating, including a two-best list
                                // with only one entry, is rethrown with the gold output attached.
                                throw new Exception("Problem with " + dGold.Output(v), e);
                            }


                            // Checked before the increment, so progress is written at 0, 100, 200
                            // and so on.
                            if (iNumTrainEx % 100 == 0)
                            {
                                Logger.Write("Trained on {0}\r", iNumTrainEx);
                                Logger.Flush();
                            }
                            iNumTrainEx++;
                        }

                        Logger.WriteLine("Train set accuracy at {3} is {0} / {1} = {2:0.00}%", iCorrectlyPred, iNumTrainEx, 100.0 * iCorrectlyPred / iNumTrainEx, iIteration);
                        Logger.WriteLine("Non-zero feature count: {0} ", fh.NonzeroCount);
                        Logger.WriteLine("Total feature count: {0}", fh.Count);
                        Logger.WriteLine("Visited {0} examples", dictVisited.Count);
                    }

                    // On dev, use averaged model
                    fh.FeatVoc.Lock();
                    using (Timer t3 = new Timer("Development testing iteration " + iIteration))
                    {
                        // Dev scoring uses the averaged weights, with a new decoder built around
                        // them each iteration.
                        FeatureHandler fhAvg = fh.GetAverageFH();
                        MonoDecoder decDev = new MonoDecoder(iMaxPhraseLen, tt, fhAvg, m_iBeam, v);
                        iTotal = 0;
                        int iCorrect = 0;
                        foreach (Pair<string, string> p in ldDev)
                        {
                            string sSource = p.First, sTarget = p.Second;

                            SourceSequence ss = new SourceSequence(VocabUtils.TokenizeToArray(sSource, v));
                            Derivation dBest = decDev.Decode(ss);
                            // Only an exact match with the reference string counts as correct.
                            if (dBest.Output(v) == sTarget)
                                iCorrect++;
                            iTotal++;
                        }

                        Logger.WriteLine("Dev set accuracy at {0} is {1} / {2} = {3:0.00}%", iIteration, iCorrect, iTotal, 100.0 * iCorrect / iTotal);
                        // The strict comparison keeps the earliest iteration among ties; the
                        // averaged handler is wrapped in a new FeatureHandler before being stored.
                        if (fhBest == null || iCorrect > iBestAccuracy)
                        {
                            fhBest = new FeatureHandler(fhAvg);
                            iBestAccuracy = iCorrect;
                            iBestItNum = iIteration;
                        }
                    }
                }


                Logger.WriteLine("Best development accuracy: {0:0.00}% at iteration {1}", 100.0 * iBestAccuracy / ldDev.Count, iBestItNum);
                Logger.WriteLine("Feature count: {0}", fhBest.NonzeroCount);
                m_fh = fhBest;

                // Things worked out, so build the final decoder
                m_dec = new MonoDecoder(iMaxPhraseLen, tt, fhBest, m_iBeam, v);
                // Returned as a fraction: for example, 45 correct out of 60 dev pairs gives 0.75.
                // With zero iterations it is 0 and fhBest is still the unaveraged fh; an empty dev
                // set gives 0/0, which is NaN.
                dBestAccuracy = (double)iBestAccuracy / ldDev.Count;
            }
            return dBestAccuracy;
        }

        public void TrainJointNgram(string sAlignFile, string sDevFile, int iNGramSize, int iMaxPhrase)
        {
            IVocab v = m_voc;
            JointNgramHandler jnh = new JointNgramHandler(iNGramSize, v);
            // The joint n-gram handler becomes m_fh, so Save afterwards writes its language-model
            // counts as the model file.
            m_fh = jnh;
            List<Derivation> ldTrain = BuildTrainingSetAndTTable(sAlignFile, iMaxPhrase, jnh);
            List<Pair<string, string>> ldDev = BuildDevSet(sDevFile);

            // The language model is built from the pruned derivations before the decoder scores
            // anything with it.
            jnh.BuildModels(ldTrain);

            // Assigning m_dec here lets Decode use the joint n-gram model after this method
            // returns.
            MonoDecoder dec = m_dec = new MonoDecoder(iMaxPhrase, m_ttable, jnh, m_iBeam, v);

            // Testing
            int iCorrectlyPred = 0, iNumTrainEx = 0;
            using (Timer t1 = new Timer("Dev testing joint n-gram"))
            {
                foreach (Pair<string, string> p in ldDev)
                {
                    string sArabic = p.First, sRoman = p.Second;
                    int[] rgiArabic = VocabUtils.TokenizeToArray(sArabic, v);
                    Derivation dBest = dec.Decode(new SourceSequence(rgiArabic));
                    if (dBest.Output(v) == sRoman)
                        iCorrectlyPred++;
                    iNumTrainEx++;
                    if (iNumTrainEx % 100 == 0)
                    {
                        Console.Out.Write("{0}\r", iNumTrainEx);
                        Console.Out.Flush();
                    }
                }
            }

            // The iteration slot is always logged as 1, since this path builds its model in a
            // single pass.
            Logger.WriteLine("Dev set accuracy at {0} is {1} / {2} = {3}", 1, iCorrectlyPred, iNumTrainEx, 100.0 * iCorrectlyPred / iNumTrainEx);

        }

        public List<Pair<string, double>> Decode(string sSource, int iNBest)
        {
            // Decode needs m_dec, which is set by Train, TrainJointNgram or Load.
            if (m_dec == null)
                throw new Exception("Train or load first, please");

            List<Pair<string, double>> lp = new List<Pair<string, double>>();

            int[] rgiSource = VocabUtils.TokenizeToArray(sSource, m_voc);
            SourceSequence ss = new SourceSequence(rgiSource);
            List<Derivation> ldBest = m_dec.NBestDecode(ss, iNBest);
            foreach (Derivation d in ldBest)
                lp.Add(new Pair<string, double>(d.Output(m_voc), d.Score()));
            return lp;
        }

        public void Save(string sOut)
        {
            m_fh.Save(sOut + ".model");
            m_ttable.WriteToFile(sOut + ".ttable");
        }

        public void Load(string sTTable, string sModel, int iBeamSize)
        {
            // The model is always read back as a FeatureHandler. The decoder's phrase-length cap
            // is 100 here rather than m_iPhraseLen.
            m_fh = new FeatureHandler(sModel, m_voc);
            m_ttable = new TranslationTable(m_voc);
            m_ttable.ReadFromFile(sTTable);
            m_dec = new MonoDecoder(100, m_ttable, m_fh, iBeamSize, m_voc);
        }

        /// <summary>
        /// The fixed seed makes the training sample order the same on every run.
        /// </summary>
        Random m_rand = new Random(1);
        MonoDecoder m_dec;
        IFeatureHandler m_fh;
        TranslationTable m_ttable;
        int m_iSrcCon, m_iTgtCon;
        int m_iBeam, m_iPhraseLen;
        /// <summary>
        /// Shared by every tokenization, translation table and handler built here, so symbol ids
        /// agree between training, saving and decoding.
        /// </summary>
        Vocab m_voc = new Vocab();
    }
}
