/*
 * Trains and runs a character-level string transducer conditioned on a word tag. Train reads
 * tab-separated source, tag and target lines, aligns the training pairs and builds a translation
 * table from them. It then runs perceptron iterations, decoding each training source and updating
 * features against the reference. After each iteration it scores exact-match accuracy on the dev
 * lines and keeps the best feature handler for the final decoder. Decode needs Train or Load to
 * have run first, and Save writes the feature handler and the table that Load reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Text;
using Common.PerceptronUtil;
using Common.Utils;
using Common.Collections;
using Common.IO;

namespace Common.Morph
{
    public class MorphAnalyzer
    {
        private MonoDecoder m_dec;
        private FeatureHandler m_fh;
        private TranslationTable m_ttable;
        private Vocab m_voc = new Vocab();

        private int m_iSrcCon;
        private int m_iTgtCon;
        private int m_iBeam;
        private int[] m_riDictThreshs;

        /// <summary>
        /// The beam is used by the decoders that Train builds; Load takes its own beam size
        /// instead.
        /// </summary>
        public MorphAnalyzer(int iSrcCon, int iTgtCon, int[] riDictThreshs, int iBeam)
        {
            m_iSrcCon = iSrcCon;
            m_iTgtCon = iTgtCon;
            m_iBeam = iBeam;
            m_riDictThreshs = riDictThreshs;
        }

        public double Train(string sTrainFile, string sDevFile, string sWordList, int iMaxPercepIt)
        {
            Vocab source = m_voc;
            // Passed to every decoder built here; Load uses the same limit of 100.
            int iMaxPhraseLen = 100;
            Logger.LogFileName = sTrainFile + ".train.log";
            using (Timer t = new Timer(String.Format("Training with cw={0},lm={1}", m_iSrcCon, m_iTgtCon)))
            {
                // m_fh points at the handler being trained until training ends, when it is
                // replaced by the best snapshot.
                FeatureHandler fhNoAlign = m_fh = new FeatureHandler(m_iSrcCon, m_iTgtCon, true, sWordList, m_riDictThreshs, m_voc);
                fhNoAlign.BackOffFromWordTag = true;
                List<Derivation> lidInput = new List<Derivation>();
                List<Triple<string, string, string>> ltOracleInput = new List<Triple<string, string, string>>();
                foreach (string sLine in FileEnum.GetLines(sTrainFile))
                {
                    // Each line needs at least three non-empty tab fields, or the indexing below
                    // throws.
                    string[] rsToks = sLine.Split(new[] {'\t'}, StringSplitOptions.RemoveEmptyEntries);
                    string sSrc = RomanjiiUtils.InsertSpacesBetweenCharacters(rsToks[0]);
                    string sTag = rsToks[1];
                    string sTarg = RomanjiiUtils.InsertSpacesBetweenCharacters(rsToks[2]);
                    List<Pair<string, string>> lsInputPair = new List<Pair<string, string>>();
                    lsInputPair.Add(new Pair<string, string>(sSrc, sTarg));
                    Derivation dtHere = new Derivation();
                    dtHere.ReadFromAlign(lsInputPair, fhNoAlign);
                    dtHere.SimpleAlignMe(fhNoAlign);
                    // The tag goes onto the source sentence, so it is part of the decoder input.
                    dtHere.SourceSent().Tag = m_voc[sTag];
                    // Derivations whose longest phrase has 10 or more tokens are left out of
                    // training.
                    if (dtHere.LongestPhrase() < 10)
                        lidInput.Add(dtHere);
                }
                foreach (string sLine in FileEnum.GetLines(sDevFile))
                {
                    string[] rsToks = sLine.Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    string sSrc = RomanjiiUtils.InsertSpacesBetweenCharacters(rsToks[0]);
                    string sTag = rsToks[1];
                    string sTarg = RomanjiiUtils.InsertSpacesBetweenCharacters(rsToks[2]);
                    ltOracleInput.Add(new Triple<string, string, string>(sSrc, sTag, sTarg));
                }
                Logger.WriteLine("Read in {0} training alignments, and {1} test", lidInput.Count, ltOracleInput.Count);
                // The table is built only from the filtered training derivations; dev lines never
                // add entries.
                TranslationTable ttHere = m_ttable = new TranslationTable(source);
                ttHere.LoadFromDerivations(lidInput);
                MonoDecoder td = new MonoDecoder(iMaxPhraseLen, ttHere, fhNoAlign, m_iBeam, source);
                FeatureHandler fhBest = null;
                int iBestCorr = 0;

                for (int ii = 0; ii < iMaxPercepIt; ++ii)
                {
                    int icSent = 0;
                    using (Timer tt = new Timer("Perceptron iteration " + ii.ToString()))
                    {
                        foreach (Derivation dtHere in lidInput)
                        {
                            try
                            {
                                IntFeatureVector ifvRef = fhNoAlign.GetIntFeatures(dtHere);
                                Derivation dtBest = td.Decode(dtHere.SourceSent());
                                IntFeatureVector ifvBest = fhNoAlign.GetIntFeatures(dtBest);
                                // The perceptron step compares the features of the decoder's best
                                // output with those of the reference derivation.
                                fhNoAlign.Update(ifvBest, ifvRef);
                            }
                            catch (Exception e)
                            {
                                // Wraps any failure with the text of the derivation that caused
                                // it.
                                throw new Exception("Problem with " + dtHere.Output(source), e);
                            }

                            // Progress is logged on sentence 0 and every 100th after, with a
                            // carriage return so the count overwrites itself.
                            if (icSent % 100 == 0)
                            {
                                Logger.Write("Trained on {0}\r", icSent);
                                Logger.Flush();
                            }
                            ++icSent;
                        }
                    }
                    // Dev scoring uses the handler from GetAverageFH, while the next iteration
                    // keeps training fhNoAlign.
                    FeatureHandler fhCur = fhNoAlign.GetAverageFH();
                    MonoDecoder tdFinal = new MonoDecoder(iMaxPhraseLen, ttHere, fhCur, m_iBeam, source);
                    int icTest = 0;
                    int icCorr = 0;
                    foreach (var vt in ltOracleInput)
                    {
                        string sIn = vt.First;
                        string sTag = vt.Second;
                        string sOracle = vt.Third;
                        string[] rsInToks = sIn.Split(new[] { ' ' });
                        int[] rsEncInToks = VocabUtils.TokenizeToArray(sIn, source);
                        Derivation dcurTestDerivation = tdFinal.Decode(new SourceSequence(rsEncInToks, source[sTag]));
                        // A dev item counts as correct only when the decoded output equals the
                        // oracle string exactly.
                        if (dcurTestDerivation.Output(source) == sOracle)
                            ++icCorr;
                        ++icTest;
                    }
                    Logger.WriteLine("Test set accuracy at {0} is {1} / {2} = {3}", ii, icCorr, icTest, 100.0 * icCorr / icTest);
                    // The first iteration is always kept; a later one replaces it only with
                    // strictly more correct items, so ties keep the earlier one.
                    if (fhBest == null || icCorr > iBestCorr)
                    {
                        fhBest = new FeatureHandler(fhCur);
                        iBestCorr = icCorr;
                    }
                }
                Logger.WriteLine("Used {0} features during training.", fhNoAlign.FeatVoc.VocabSize);
                m_fh = fhBest;
                m_dec = new MonoDecoder(iMaxPhraseLen, ttHere, fhBest, m_iBeam, source);
                // The result is a fraction from 0 to 1; with no dev lines it is 0/0, which is NaN.
                return 1.0 * iBestCorr / ltOracleInput.Count;
            }
        }

        /// <summary>
        /// Returns up to iNBest outputs as recovered strings, each paired with its derivation
        /// score.
        /// </summary>
        public List<Pair<string, double>> Decode(string sIn, string sWordTag, int iNBest)
        {
            if (m_dec == null)
                throw new Exception("Train or load first, please");
            List<Pair<string, double>> lsToRet = new List < Pair<string, double> >();
            SourceSequence scOut = new SourceSequence(RomanjiiUtils.CharacterTokenize(sIn, m_voc), m_voc[sWordTag]);
            List<Derivation> ldcOut = m_dec.NBestDecode(scOut, iNBest);
            foreach (Derivation dcOut in ldcOut)
            {
                lsToRet.Add(new Pair<string, double>(RomanjiiUtils.RecoverStringFromCharacterDerivation(dcOut, m_voc), dcOut.Score()));
            }
            return lsToRet;
        }

        public void Save(string sOut)
        {
            // Before Train or Load, m_fh and m_ttable are null and this throws.
            m_fh.Save(sOut + ".model");
            m_ttable.WriteToFile(sOut + ".ttable");
        }

        public void Load(string sTTable, string sModel, int iBeamSize)
        {
            m_fh = new FeatureHandler(sModel, m_voc);
            m_ttable = new TranslationTable(m_voc);
            m_ttable.ReadFromFile(sTTable);
            // Builds the decoder from the loaded parts with the same phrase limit as Train.
            m_dec = new MonoDecoder(100, m_ttable, m_fh, iBeamSize, m_voc);
        }
    }
}
