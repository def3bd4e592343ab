using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common.Text;
using Common.Collections;
using Common.Utils;
using Common.IO;
using Common.PerceptronUtil;

namespace Common.Morph
{
    //I will call it two ways, interface using text and interface using TrainingExample objecs?
    public class MLETransliterator
    {
        //won't currently transliterate phrases of char length above this
        private const int m_iMaxPhraseLen = 100;
        //we should know about vocab, but maybe do not need a copy of the trans table or the decoder once
        //decoding has been performed (and the trans table resides inside MLE_Handler)

        Vocab m_vocab;
        TranslationTable m_ttable;
        MLE_Handler m_features;
        MonoDecoder m_decoder;
        int m_iBothCode;
        int m_iBeamSize = 10;
        int m_iMaxNumOpsInComp = 3;
        int m_iDiscardOpsLeq = 5;
        int m_iMinTargetLexFreq = 10;
        int m_iNgramLength = 7;

        public MLETransliterator(int iBeamSize, int iMaxComp, int iDiscardOpsLeq, int iMinTargFreq, int iTargNgram)
        {
            m_vocab = new Vocab();
            // Every source sequence is tagged with this symbol's code.
            m_iBothCode = m_vocab.Encode("BothLM");

            m_iBeamSize = iBeamSize;
            m_iMaxNumOpsInComp = iMaxComp;
            m_iDiscardOpsLeq = iDiscardOpsLeq;
            m_iMinTargetLexFreq = iMinTargFreq;
            m_iNgramLength = iTargNgram;
        }

        public MLETransliterator()
        {
            m_vocab = new Vocab();
            m_iBothCode = m_vocab.Encode("BothLM");
        }

        //trains, tunes, sets output params
        public double Train(string sTrainAlignFile, string sDevFile, string sWordList, int iMaxPercepIt)
        {
            m_features = new MLE_Handler(m_iNgramLength, m_vocab);
            m_features.MTFeats = true;

            using (Timer t1 = new Timer(string.Format("Building target lexicon with min frquency {0}", m_iMinTargetLexFreq)))
            {
                m_features.LoadWordList(sWordList, m_iMinTargetLexFreq);
            }

            List<Derivation> ldTrain = new List<Derivation>();
            List<Derivation> ldTune = new List<Derivation>();
            using (Timer t1 = new Timer("Building training set, collecting MLE statistics"))
            {
                foreach (string ss in IO.FileEnum.GetLines(sTrainAlignFile))
                {
                    //make sure it's a valid line
                    if (ss.Contains("==>"))
                    {
                        Derivation d = new Derivation();
                        // Lowercasing matches CharacterSplit, which lowercases dev and decode
                        // input. m_features must exist before this call.
                        d.ReadFromAlign(ss.ToLower(), m_features);
                        d.Invert(m_features);

                        // The limit matches the maximum phrase length given to every MonoDecoder
                        // here.
                        if (d.LongestSrcPhrase() > m_iMaxPhraseLen)
                        {
                            //skip -- discard long sequences
                            continue;
                        }

                        ldTrain.Add(d);
                    }
                }

                Dictionary<Pair<Phrase, Phrase>, int> m_mViablePhrasePairs;
                TranslationTable union = new TranslationTable(m_vocab);
                // Only the returned pair counts are used; the union table itself is not kept.
                m_mViablePhrasePairs = union.LoadFromDerivations(ldTrain);

                //method actually performs some 'Expansion' as well
                List<Derivation> ldTrainExpanded = TranslationTable.PruneDerivationList(m_mViablePhrasePairs,
                    ldTrain, m_iDiscardOpsLeq);
                // The raw derivations are no longer needed. The list is refilled below from the
                // pruned and expanded set, minus the tuning split.
                ldTrain.Clear();

                for (int i = 0; i < ldTrainExpanded.Count; i++)
                {
                    //tag source here
                    ldTrainExpanded[i].SourceSent().Tag = m_iBothCode;

                    // Every 40th expanded derivation (indices 0, 40, 80, ...) is held out for
                    // tuning and the rest are kept for statistics. For example, 400 derivations
                    // give 10 for tuning and 390 for training.
                    if (i % 40 == 0)
                        ldTune.Add(ldTrainExpanded[i]);
                    else
                        ldTrain.Add(ldTrainExpanded[i]);
                }

                //this may not be necessary (even though it is more correct), can put it after direct features...
                m_ttable = new TranslationTable(m_vocab);
                //the phrases involved in these derivations must be seen as possible phrase pairs in the decoder
                m_ttable.LoadFromOpStream(Derivation.ExpandedTU_Stream(ldTrain, m_iMaxNumOpsInComp));
                m_features.Init(ldTrain, Derivation.ExpandedTU_Stream(ldTrain, m_iMaxNumOpsInComp));

                //now can make the decoder
                m_decoder = new MonoDecoder(m_iMaxPhraseLen, m_ttable, m_features, m_iBeamSize, m_vocab);

                using (Timer t2 = new Timer("Force aligning the tuning set"))
                {
                    ldTune = ForceAlign(ldTune);
                }

                // With file "x.align", DiscardOpsLeq 5 and MaxNumOps 3, this writes
                // "x.align_5_3.tune".
                using (StreamWriter sw = new StreamWriter(sTrainAlignFile + "_" + m_iDiscardOpsLeq
                    + "_" + m_iMaxNumOpsInComp + ".tune"))
                {
                    foreach (Derivation d in ldTune)
                        sw.WriteLine(d.PrettyPrint(m_vocab));
                }

                Logger.WriteLine("Training using {0} for stats, tuning on {1}, with {2} ops", 
                    ldTrain.Count, ldTune.Count, m_ttable.Count);
            }

            //build dev set
            List<Pair<string, string>> lssDevSet = new List<Pair<string, string>>();
            foreach (string ss in IO.FileEnum.GetLines(sDevFile))
            {
                // Split up the columns
                string[] aColumns = ss.Split('\t');

                // Make sure there's at least two
                if (aColumns.Length < 2)
                {
                    // A line with fewer than two tab-separated columns, including an empty line,
                    // aborts training. Extra columns are ignored.
                    throw new Exception("Error in dev line: " + ss);
                }

                string sSrc = aColumns[0];
                string sTarg = aColumns[1];
                // Dev pairs are spaced character by character, and DevTest compares the decoded
                // output with this spaced target.
                sSrc = CharacterSplit(sSrc);
                sTarg = CharacterSplit(sTarg);

                lssDevSet.Add(new Pair<string, string>(sSrc, sTarg));
            }

            //accuracies recorded are actually faked, since we are 'idealing' dev data with intended char seq
            double dBestDev = 0d;
            MLE_Handler hBestHand = null;
            //a real perceptron update loop, only has to worry about forced output and computed output
            for (int i = 0; i < iMaxPercepIt; i++)
            {
                using (Timer t1 = new Timer("Perceptron iteration " + i))
                {
                    using (Timer t2 = new Timer("Perceptron loop"))
                    {
                        foreach (Derivation instance in ldTune)
                        {
                            IntFeatureVector intGold = m_features.GetIntFeatures(instance);

                            // m_decoder was built on m_features, so updates made earlier in this
                            // loop affect this decode.
                            Derivation derivedObject = m_decoder.Decode(instance.SourceSent());

                            // When the decoded output already matches the gold output, the gold
                            // vector is passed as both arguments and the decoded features are
                            // never extracted.
                            IntFeatureVector intDeriv = intGold;
                            if (derivedObject.Output(m_vocab) != instance.Output(m_vocab))
                            {
                                intDeriv = m_features.GetIntFeatures(derivedObject);
                            }

                            m_features.Update(intDeriv, intGold);
                        }
                    }

                    // The averaged parameters are evaluated through a separate decoder, so
                    // m_decoder keeps training on the unaveraged handler in later iterations.
                    MLE_Handler h = m_features.GetAverageFH();

                    //make a new decoder to use here
                    MonoDecoder dec = new MonoDecoder(m_iMaxPhraseLen, m_ttable, h, m_iBeamSize, m_vocab);
                    Logger.WriteLine("Avg params are:");
                    Logger.WriteLine(h.PrintParams());

                    int iNumCorrect = 0;
                    using (Timer t3 = new Timer("Testing on dev set"))
                    {
                        iNumCorrect = DevTest(lssDevSet, dec);
                    }

                    // This is a percentage of exact matches, e.g. 37 of 50 gives 74.0. An empty
                    // dev set divides 0.0 by 0 and yields NaN.
                    double dAc = 100d * iNumCorrect / lssDevSet.Count;
                    Logger.WriteLine("Accuracy at iteration {0} is {1}", i, dAc);

                    // The null check keeps the first iteration's averaged handler even at 0%
                    // accuracy or when accuracy is NaN. The strict comparison keeps the earliest
                    // of equal scores. If iMaxPercepIt is 0, hBestHand stays null and is still
                    // assigned below.
                    if (dAc > dBestDev || hBestHand == null)
                    {
                        dBestDev = dAc;
                        hBestHand = h;
                    }
                }
            }

            m_features = hBestHand;
            // The decoder is rebuilt because m_decoder still wraps the last unaveraged handler,
            // not the selected one.
            m_decoder = new MonoDecoder(m_iMaxPhraseLen, m_ttable, m_features, m_iBeamSize, m_vocab);
            Logger.WriteLine("1-best accuracy: {0}", dBestDev);
            return dBestDev;
        }

        //n-best decode
        public List<Pair<string, double>> Decode(string sIn, int iNBest)
        {
            // Both Train and Load set m_decoder. A newly constructed instance has none.
            if (m_decoder == null)
                throw new Exception("Train or load first, please");

            List<Pair<string, double>> lsd = new List<Pair<string, double>>();

            SourceSequence ss = new SourceSequence(VocabUtils.TokenizeToArray(
                CharacterSplit(sIn), m_vocab), m_iBothCode);
            List<Derivation> ld = m_decoder.NBestDecode(ss, iNBest);
            foreach (Derivation d in ld)
            {
                lsd.Add(new Pair<string,double>(RecoverStringFromCharacterDerivation(d, m_vocab), d.Score()));
            }
            
            return lsd;
        }

        public void Save(string sFileName)
        {
            SerializationBuffer w = new SerializationBuffer(sFileName, FileAccess.Write);
            // The field order here must match the read order in Load. The n-gram order is not
            // written; Load takes it from the loaded handler.
            w.WriteInt(m_iBeamSize);
            w.WriteInt(m_iMaxNumOpsInComp);
            w.WriteInt(m_iDiscardOpsLeq);
            w.WriteInt(m_iMinTargetLexFreq);
            m_vocab.SaveBinary(w);
            m_features.Save(w);
            w.Close();
        }

        //arbitrary training params will be throw out here!
        public void Load(string sFileName)
        {
            SerializationBuffer w = new SerializationBuffer(sFileName, FileAccess.Read);
            m_iBeamSize = w.ReadInt();
            m_iMaxNumOpsInComp = w.ReadInt();
            m_iDiscardOpsLeq = w.ReadInt();
            m_iMinTargetLexFreq = w.ReadInt();
            Logger.WriteLine("Loaded training params:");
            Logger.WriteLine("\tB={0}\tBeamSize", m_iBeamSize);
            Logger.WriteLine("\tC={0}\tMax#Ops", m_iMaxNumOpsInComp);
            Logger.WriteLine("\tO={0}\tMinFreqForOps", m_iDiscardOpsLeq);
            Logger.WriteLine("\tL={0}\tMinFreqForEnuWords", m_iMinTargetLexFreq);
            Logger.WriteLine("\tN={0}\tCharNGramOrder", m_iNgramLength);
            Logger.WriteLine();
            
            m_vocab = new Vocab();
            m_vocab.LoadBinary(w);
            // The tag code is re-encoded against the loaded vocab so that it matches the symbol
            // ids used by the saved handler.
            m_iBothCode = m_vocab.Encode("BothLM");
            m_features = new MLE_Handler(w, m_vocab);

            //this shouldn't be set within the class, it's a bit of a mess now
            m_features.MTFeats = true;

            // This replaces the constructor value, so the saved handler decides the n-gram order.
            m_iNgramLength = m_features.TgtGramSize;
            m_ttable = m_features.GenerateTTable();
            m_decoder = new MonoDecoder(m_iMaxPhraseLen, m_ttable, m_features, m_iBeamSize, m_vocab);
            w.Close();
        }

        //putting space in between all non-whitespace characters
        private string CharacterSplit(string s)
        {
            // Every character, including whitespace, is lowercased and separated by one space. For
            // example, "Ab" becomes "a b", and empty input gives an empty string.
            StringBuilder sb = new StringBuilder();
            //pretty stupid trick to not space before first char
            bool bSkip = true;
            foreach (char c in s.ToCharArray())
            {
                if (bSkip)
                {
                    bSkip = false;
                }
                else
                {
                    sb.Append(" ");
                }
                sb.Append(c.ToString().ToLower());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Force align these
        /// </summary>
        /// <param name="ldTune"></param>
        private List<Derivation> ForceAlign(List<Derivation> ldTune)
        {
            // The decoder runs on a copy with flat parameters, so forced alignment does not depend
            // on the MLE statistics in m_features.
            MLE_Handler dh = new MLE_Handler(m_features);
            dh.SetFlatParams();

            MonoDecoder dec = new MonoDecoder(m_iMaxPhraseLen, m_ttable, dh, m_iBeamSize, m_vocab);
            List<Derivation> ldRet = new List<Derivation>();

            foreach (Derivation instance in ldTune)
            {
                //always allow itinerant char insertion/deletion --
                //also uses the tagging specified during alignment handler initialization
                Derivation d = dec.Decode(instance.SourceSent(), instance.Output());
                //pretty weak pruning: throw away examples for which we cannot recover the instance's source
                //should only care about second pass recovery (output overlap) argh
                if (d.Output(m_vocab) == instance.Output(m_vocab))
                {
                    ldRet.Add(d);
                }
                else
                {
                    Logger.WriteLine("Discarding '{0}', '{1}'", 
                        d.Output(m_vocab), instance.Output(m_vocab));
                }
            }
            return ldRet;
        }

        private int DevTest(List<Pair<string, string>> lssTest, MonoDecoder dec)
        {
            int iTotal = 0;
            int iCorrect = 0;

            IVocab v = dec.FeatHandler.SymbolVoc;
            foreach (Pair<string, string> ss in lssTest)
            {
                string sSrc = ss.First;
                string sTarg = ss.Second;
                int[] ir = VocabUtils.TokenizeToArray(sSrc, v);
                Derivation d = dec.Decode(new SourceSequence(ir, m_iBothCode));
                if (d.Output(v) == sTarg)
                    iCorrect++;
                iTotal++;
            }
            return iCorrect;
        }

        private string RecoverStringFromCharacterDerivation(Derivation d, IVocab v)
        {
            StringBuilder sb = new StringBuilder();
            foreach (TransOp op in d.Ops())
            {
                // No-op steps are skipped, and target symbols are joined with no separator.
                if (!op.IsNoOp())
                {
                    foreach (int i in op.TargetPhrase)
                    {
                        sb.Append(v[i]);
                    }
                }
            }
            return sb.ToString();
        }

        public double ScorePhrase(Pair<Phrase, Phrase> kvp)
        {
            // Requires Train or Load first, since m_features is set only there.
            return m_features.PhraseProbST(kvp);
        }

        #region Accessors

        /// <summary>
        /// DANGEROUS: made public for debugging, not to remain in final version
        /// </summary>
        public TranslationTable TTable { get { return m_ttable; } }

        public Vocab Voc { get { return m_vocab; } }

        /// <summary>
        /// Ditto dangerous
        /// </summary>
        public MLE_Handler MLEHandler { get { return m_features; } }
        #endregion
    }
}
