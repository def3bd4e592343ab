using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using Common.Collections;
using Common.IO;
using Common.LinearAlgebra;
using Common.Numeric;
using Common.Text;
using Common.Utils;

using Encoding = System.Text.Encoding;
using UTF8Encoding = System.Text.UTF8Encoding;
using StreamWriter = System.IO.StreamWriter;

using MathExt = Common.Numeric.MathExt;

namespace Common.MT.WordAlignment
{
    /// <summary>
    /// Holds the vocabularies, the t-table, the three jump tables and the fertility model that
    /// every per-sentence method reads; counting methods add fractional counts to these tables, and
    /// only Iterate turns the counts into new probabilities, so matrices built earlier in an
    /// iteration keep seeing the previous iteration's values.
    /// </summary>
    public class HMMAligner
    {
        /// <summary>
        /// Collects how many dual decomposition rounds each sentence needed; it is static, so every
        /// aligner and thread adds to the same object, and ComputeHMM logs it and replaces it after
        /// each fertility EM iteration.
        /// </summary>
        static OneVarStats ovsIterations = new OneVarStats();

        /// <summary>
        /// Runs the full training pipeline and returns the trained aligner. Model 1 runs first
        /// because the HMM stages read its t-table; the HMM aligner is then built on the same
        /// storage object, so each later stage keeps refining that one table. Outputs are the Model
        /// 1 table at sOutputFile, optional per-iteration dumps at sOutputFile.N, then .hmm_* and
        /// .fhmm_* files for the two HMM stages when their iteration counts are positive. With
        /// iM1Iterations of zero the table is written as constructed from the corpus.
        /// </summary>
        public static HMMAligner ComputeHMM(string sObsrvFile,
            string sStateFile, string sOutputFile,
            int iM1Iterations, int iHMMIterations, int iHMMFertIterations,
            float fThreshold, bool fDumpIntermediate, List<WordAlignedPair> lwaRef,
            double smoothing = 0.0)
        {
            // See if the corpus file is available; if not, do the work
            string sCorpusFile = sOutputFile + ".corpus";

            // Set up the models
            IWordTranslationModel modelCur;
            // The uniform model supplies the probabilities that the first Model 1 pass reads;
            // after that pass it is no longer referenced.
            IWordTranslationModel modelInit = new UniformWordTranslationModel();
            // The corpus is cached under sOutputFile plus .corpus and supplies the vocabularies,
            // the pair stream and the null token id used by every later stage.
            ModelOneCorpus corpus = new ModelOneCorpus(sObsrvFile, sStateFile, sCorpusFile);
            ITTableStorage tstorage = new BinarySearchTTableStorage(corpus);
            // One storage object holds both counts and normalized probabilities, so it also serves
            // as the translation model; modelCur and tstorage stay the same object for the rest of
            // the method.
            modelCur = (IWordTranslationModel)tstorage;

            // Run EM Iterations on model 1
            for (int iter = 1; iter <= iM1Iterations;++iter)
            {
                // modelInit is the uniform model only on the first pass; the assignment after
                // logging makes it the same object as modelCur and tstorage, so every later pass
                // hands the same storage in both positions. The returned log probability is only
                // logged.
                using (Timer tIter = new Timer("iteration " + iter))
                {
                    // EM Iteration using streaming file-to-file
                    double dLogProb = ModelOneCompute.Compute(modelInit,
                        tstorage, corpus.Pairs(), corpus.ObsrvVocab, corpus.StateVocab,
                        fThreshold, smoothing, 1);
                    Logger.WriteLine("Logprob : {0}", dLogProb);

                    // Swap the Cur and Init models
                    modelInit = modelCur;

                    // Dump intermediate t-tables
                    if (fDumpIntermediate && iter < iM1Iterations)
                    {
                        // Dumps are written for every iteration except the last, because the final
                        // table goes to sOutputFile right after the loop, giving files such as
                        // sOutputFile.1 and sOutputFile.2 for three iterations.
                        using (var swModelOne = new StreamWriter(sOutputFile + "." + iter))
                        {
                            ModelOne.WriteModel(swModelOne, modelCur, corpus, fThreshold);
                        }
                    }
                } // using t
            } // for iter

            // Write the ttable
            using (var swModelOne = new StreamWriter(sOutputFile))
            {
                ModelOne.WriteModel(swModelOne, modelCur, corpus, fThreshold);
            }

            // The aligner receives tstorage as both count store and translation model, so the HMM
            // EM below keeps updating the t-table that was just written, and the .hmm_ttable and
            // .fhmm_ttable dumps show the refined values. Its jump tables and fertility model
            // start freshly constructed.
            HMMAligner haHMM = new HMMAligner(corpus.ObsrvVocab, corpus.StateVocab, tstorage, modelCur, corpus.NullToken);

            // Run EM Iterations on HMM, using ordinary hmm
            if (iHMMIterations > 0)
            {
                // Plain HMM stage: no fertility factor, exact forward-backward expected counts,
                // and Viterbi decoding for the alignment file written at the end.
                haHMM.UseFertilityModel = false;
                haHMM.UpdateType = UpdateType.Exact;
                haHMM.AlignmentType = AlignmentType.Viterbi;

                // run the EM iterations
                for (int iter = 1; iter <= iHMMIterations;++iter)
                {
                    // fThreshold is passed as the smoothing value for the per-sentence translation
                    // matrices and again as the threshold; smoothing only reaches the t-table
                    // renormalization. No alignment file is written while training, and lwaRef
                    // makes EStep decode its first lwaRef.Count pairs.
                    using (Timer tIter = new Timer("HMM iteration " + iter))
                    {
                        // inputs : sObsrvFile, sStateFile
                        haHMM.Iterate(sObsrvFile, sStateFile, null, fThreshold, fThreshold, false, lwaRef, smoothing);
                    }
                }

                // save the ttable, distortion model, and alignment
                using (var swModelOne = new StreamWriter(sOutputFile + ".hmm_ttable"))
                {
                    ModelOne.WriteModel(swModelOne, modelCur, corpus, fThreshold);
                }
                haHMM.WriteDistortionModel(sOutputFile + ".hmm_distortion");
                // Decodes the whole corpus with the model as it stands after the last iteration;
                // pairs with an empty side still produce an output record.
                haHMM.AlignFile(sObsrvFile, sStateFile, sOutputFile + ".hmm_alignment", fThreshold, fThreshold);
            }

            // Run EM Iterations on HMM, using hmm with fertility
            if (iHMMFertIterations > 0)
            {
                // Fertility stage: counts come from the single path found by dual decomposition,
                // and decoding uses the same method, so both training and the final alignment
                // depend on MaxDualDecompositionIterations.
                haHMM.UseFertilityModel = true;
                haHMM.UpdateType = UpdateType.DualDecompositionMax;
                haHMM.AlignmentType = AlignmentType.DualDecomposition;
                ((FeaturizedFertilityModel)haHMM.FertilityModel).m_vocab = haHMM.StateVocab;

                // run the EM iterations
                for (int iter = 1; iter <= iHMMFertIterations; ++iter)
                {
                    using (Timer tIter = new Timer("HMM+fert iteration " + iter))
                    {
                        // inputs : sObsrvFile, sStateFile
                        haHMM.Iterate(sObsrvFile, sStateFile, null, fThreshold, fThreshold, false, lwaRef, smoothing);
                        // DualDecompositionAlignment adds one round count per sentence to
                        // ovsIterations; logging and replacing it here yields statistics for this
                        // EM iteration only.
                        Logger.WriteLine(ovsIterations.ToString());
                        ovsIterations = new OneVarStats();
                    }
                } // for

                // save the ttable, distortion model, fertility model, and alignment
                using (var swModelOne = new StreamWriter(sOutputFile + ".fhmm_ttable"))
                {
                    ModelOne.WriteModel(swModelOne, modelCur, corpus, fThreshold);
                }
                haHMM.WriteDistortionModel(sOutputFile + ".fhmm_distortion");
                // Only this stage writes a fertility file, because the plain HMM stage never adds
                // fertility counts.
                haHMM.WriteFertilityModel(sOutputFile + ".fhmm_fertility");
                haHMM.AlignFile(sObsrvFile, sStateFile, sOutputFile + ".fhmm_alignment", fThreshold, fThreshold);
            } // if hmm fert

            // return the aligner for general use
            return haHMM;
        }

        // members
        public IWordTranslationModel BackoffWordModel = null;
        /// <summary>
        /// Optional per-state-word weight used with Kappa in ComputeLocalMarkovMatrices: a state
        /// word of weight w keeps w/(w+Kappa) of its own t-table score and takes the rest from
        /// BackoffWordModel, so w = 3 and Kappa = 1 mix 0.75 and 0.25. Mixing needs a positive
        /// Kappa and both StateWeights and BackoffWordModel set.
        /// </summary>
        public Func<int, double> StateWeights = null;
        public double Kappa = 0.0;
        /// <summary>
        /// Number of Gibbs sweeps run and discarded before any sample is recorded, for both Gibbs
        /// decoding and Gibbs count updates.
        /// </summary>
        public int GibbsBurnIn = 50;
        /// <summary>
        /// Number of Gibbs sweeps after burn-in; each sweep whose index is a multiple of GibbsTread
        /// is recorded.
        /// </summary>
        public int GibbsSamples = 200;
        /// <summary>
        /// Keeps every GibbsTread-th sweep: with 200 samples and GibbsTread 1 all 200 are kept,
        /// with GibbsTread 4 sweeps 0, 4, ..., 196 give 50. It is used as a modulus, so zero would
        /// divide by zero.
        /// </summary>
        public int GibbsTread = 1;
        /// <summary>
        /// When true, Gibbs chains start from the Viterbi path; otherwise each position starts at a
        /// random aligned state in 0..I-1, never a null state.
        /// </summary>
        public bool GibbsInitWithViterbi = true;
        /// <summary>
        /// Static switch that makes the static DualDecompositionAlignment log a character grid of
        /// both subproblem solutions, the multiplier matrix, and primal and dual scores on each
        /// round.
        /// </summary>
        public static bool DebugDualDecomposition = false;
        /// <summary>
        /// Round limit for the instance DualDecompositionAlignment; once reached, the HMM side's
        /// path is returned even if the two subproblems still disagree.
        /// </summary>
        public int MaxDualDecompositionIterations = 40;
        /// <summary>
        /// Seeded with a constant, so random Gibbs starts and draws follow the same sequence for
        /// the same order of calls.
        /// </summary>
        private IRandom m_irandom = new Common.Numeric.MersenneTwister(1);
        /// <summary>
        /// Adds fertility ratios to Gibbs sampling and fertility counts to
        /// AddFracCountsFromStateSequence, and makes Iterate renormalize the fertility model.
        /// </summary>
        public bool UseFertilityModel = false;

        // states
        protected Vocab m_vocabObs;
        protected Vocab m_vocabSta;
        protected int m_iNullToken;
        /// <summary>
        /// Probability of taking a null step at each position; the value -1 makes
        /// ComputeLocalMarkovMatrices use 1/(I+1) per sentence instead, for example 0.2 for a
        /// four-word state sentence.
        /// </summary>
        protected double m_dNullProb = 0.3;
        // threshold in native probability space! Not log space
        protected double m_dPosteriorThreshold = 0.2;

        /// <summary>
        /// Chooses how AlignAndUpdate gathers counts: Exact, Viterbi, Gibbs or
        /// DualDecompositionMax.
        /// </summary>
        protected UpdateType m_ut;
        /// <summary>
        /// Chooses how AlignHelper and AlignAndUpdate turn model scores into links.
        /// </summary>
        protected AlignmentType m_at;

        /// <summary>
        /// T-table count store; ComputeHMM and LoadBinary both make it the same object as m_iwtm.
        /// </summary>
        protected ITTableStorage m_imos;
        protected IWordTranslationModel m_iwtm;
        /// <summary>
        /// Jump table for steps 1 to J-1; rows index the previous state position and columns the
        /// next.
        /// </summary>
        protected SimpleDistortionModel m_idm;
        /// <summary>
        /// Start distribution, read and written only with source row 0.
        /// </summary>
        protected SimpleDistortionModel m_idmInit;
        /// <summary>
        /// End distribution, read and written only with source row I-1, so the row used depends on
        /// the state sentence length.
        /// </summary>
        protected SimpleDistortionModel m_idmFinal;
        /// <summary>
        /// Fertility model; FertilityProb(word, n) gives the score of a state word aligning to n
        /// observed words.
        /// </summary>
        protected IFertilityModel m_fm;

        /// <summary>
        /// One transition in a pruned alignment lattice: the observed position it emits, the
        /// previous and current HMM states (0..2I-1, with -1 before the first word), its local log
        /// score and the best log score of a full path through it. FromState and ToState are filled
        /// later by RenormalizeLattice.
        /// </summary>
        public class Arc
        {
            public int Obsrv;
            public int StatePrev;
            public int StateCur;
            /// <summary>
            /// Local log-domain score; on the first position it includes the start jump, and on the
            /// last position the end jump.
            /// </summary>
            public double OrigScore;
            /// <summary>
            /// Best complete path score through this arc, used only for pruning; arcs on the last
            /// position of a multiword sentence leave it at zero.
            /// </summary>
            public double OrigViterbiScore;
            /// <summary>
            /// OrigScore after the chosen renormalization; LatticeAlignFile writes this value.
            /// </summary>
            public double RenormalizedScore;
            public int FromState;
            public int ToState;
        }

        /// <summary>
        /// Pruned alignment lattice for one sentence pair, as produced by ComputeLattice and
        /// numbered by RenormalizeLattice.
        /// </summary>
        public class Lattice
        {
            public int VisibleWordCount;
            public int HiddenWordCount;
            public int StateCount;
            public int StartState;
            public int[] FinalStates;
            public List<Arc> Arcs;

            /// <summary>
            /// Arcs requested per observed word; DesiredArcCount is its product with
            /// VisibleWordCount, truncated. The real arc count can be larger, because every arc
            /// within 1e-5 of the cut-off passes.
            /// </summary>
            public double DesiredDensity;
            public int DesiredArcCount;

            /// <summary>
            /// Best complete path score in log space, from the backward Viterbi pass.
            /// </summary>
            public double BestScore;
        }

        /// <summary>
        /// Bundles the three jump tables so each worker thread in Iterate can collect counts in its
        /// own clones, which are added into the aligner's tables after the thread finishes.
        /// </summary>
        public class DistortionModels
        {
            public SimpleDistortionModel Init;
            public SimpleDistortionModel Steady;
            public SimpleDistortionModel Final;
        }

        /// <summary>
        /// Builds an aligner from existing vocabularies and t-table; the jump tables start freshly
        /// constructed and the fertility model is a new FeaturizedFertilityModel, the type the
        /// fertility stage of ComputeHMM casts to.
        /// </summary>
        public HMMAligner(Vocab vObs, Vocab vSta,
            ITTableStorage imos, IWordTranslationModel iwtm, int iNullToken)
        {
            m_idm = new SimpleDistortionModel(10);
            m_idmInit = new SimpleDistortionModel(10);
            m_idmFinal = new SimpleDistortionModel(10);
            m_fm = new FeaturizedFertilityModel();
            m_vocabObs = vObs;
            m_vocabSta = vSta;
            m_iNullToken = iNullToken;
            m_imos = imos;
            m_iwtm = iwtm;
        }

        /// <summary>
        /// Loads an aligner from a file written by SaveBinary(string), opening it read-only with
        /// read sharing.
        /// </summary>
        public HMMAligner(string s)
        {
            using (var sb = new Common.IO.SerializationBuffer(
                new FileStream(s, FileMode.Open, FileAccess.Read, FileShare.Read),
                FileAccess.Read, true, 4096))
            {
                LoadBinary(sb);
            }
        }

        public HMMAligner(SerializationBuffer sb)
        {
            LoadBinary(sb);
        }

        /// <summary>
        /// Reads sections in exactly the order SaveBinary writes them: both vocabularies, the jump,
        /// start and end tables, fertility model, null id, t-table, then configuration. The byte
        /// length of each section is logged. A change to the order in one method must be mirrored
        /// in the other.
        /// </summary>
        private void LoadBinary(SerializationBuffer sb)
        {
            long lStart = sb.Position;
            m_vocabObs = new Vocab();
            m_vocabObs.LoadBinary(sb);
            Logger.WriteLine("Obsrv vocab      : {0}", sb.Position - lStart);
            lStart = sb.Position;
            m_vocabSta = new Vocab();
            m_vocabSta.LoadBinary(sb);
            Logger.WriteLine("State vocab      : {0}", sb.Position - lStart);
            lStart = sb.Position;
            m_idm = new SimpleDistortionModel(sb);
            m_idmInit = new SimpleDistortionModel(sb);
            m_idmFinal = new SimpleDistortionModel(sb);
            Logger.WriteLine("Distortion models : {0}", sb.Position - lStart);
            lStart = sb.Position;
            m_fm = new MT.WordAlignment.FeaturizedFertilityModel(sb);
            Logger.WriteLine("Fertility model   : {0}", sb.Position - lStart);
            lStart = sb.Position;
            m_iNullToken = sb.ReadInt();
            m_iwtm = new BinarySearchTTableStorage(sb);
            // The loaded table serves as both translation model and count store, as in ComputeHMM.
            m_imos = (ITTableStorage)m_iwtm;
            Logger.WriteLine("T-table           : {0}", sb.Position - lStart);
            lStart = sb.Position;
            m_ut = (UpdateType)sb.ReadInt();
            m_at = (AlignmentType)sb.ReadInt();
            m_dNullProb = sb.ReadDouble();
            sb.ReadDouble(); // (1-m_dNullProb); // dObsProbNoNull.
            GibbsBurnIn = sb.ReadInt();
            GibbsSamples = sb.ReadInt();
            GibbsTread = sb.ReadInt();
            // Booleans are stored as single bytes; any non-zero byte reads as true.
            GibbsInitWithViterbi = (sb.ReadByte() == 0 ? false : true);
            UseFertilityModel = (sb.ReadByte() == 0 ? false : true);
            Logger.WriteLine("Config options    : {0}", sb.Position - lStart);
            lStart = sb.Position;
            
        }

        /// Save converts the aligner to binary
        public void SaveBinary(string sFilename)
        {
            // Writes through a 1 MiB buffer; FileMode.Create replaces an existing file.
            using (var sb = new Common.IO.SerializationBuffer(
                new FileStream(sFilename, FileMode.Create, FileAccess.Write),
                FileAccess.Write, true, 1048576))
            {
                SaveBinary(sb);
            }
        }

        /// <summary>
        /// Serializes the aligner in the order LoadBinary expects. Kappa, StateWeights,
        /// BackoffWordModel, the posterior threshold and MaxDualDecompositionIterations are not
        /// part of the format, so a loaded aligner has their field defaults.
        /// </summary>
        public void SaveBinary(SerializationBuffer sb)
        {
            m_vocabObs.SaveBinary(sb);
            m_vocabSta.SaveBinary(sb);
            m_idm.SaveBinary(sb);
            m_idmInit.SaveBinary(sb);
            m_idmFinal.SaveBinary(sb);
            m_fm.SaveBinary(sb);
            sb.WriteInt(m_iNullToken);
            ((BinarySearchTTableStorage)m_iwtm).SaveBinary(sb);
            sb.WriteInt((int)m_ut);
            sb.WriteInt((int)m_at);
            sb.WriteDouble(m_dNullProb);
            // Written so the layout matches LoadBinary, which reads this value and discards it.
            sb.WriteDouble(1 - m_dNullProb);
            sb.WriteInt(GibbsBurnIn);
            sb.WriteInt(GibbsSamples);
            sb.WriteInt(GibbsTread);
            sb.WriteByte(GibbsInitWithViterbi ? (byte)1 : (byte)0);
            sb.WriteByte(UseFertilityModel ? (byte)1 : (byte)0);
        }

        // Trim the T-table to the size specified
        public void Trim(float dThresh)
        {
            ((BinarySearchTTableStorage)m_iwtm).Trim(dThresh);
        }

        #region debug output
        /// <summary>
        /// Writes the start, jump and end tables in that order under text headers, for inspection.
        /// </summary>
        public void WriteDistortionModel(string sFile)
        {
            using (StreamWriter sw = new StreamWriter(sFile))
            {
                sw.WriteLine("INIT TABLE");
                m_idmInit.Write(sw);
                
                sw.WriteLine("JUMP TABLE");
                m_idm.Write(sw);

                sw.WriteLine("FINAL TABLE");
                m_idmFinal.Write(sw);
            }
        }
                
        /// <summary>
        /// Writes the fertility model, naming entries with state vocabulary words.
        /// </summary>
        public void WriteFertilityModel(string sFile)
        {
            m_fm.WriteModel(m_vocabSta, sFile);
        }
        #endregion

        // Iterate runs through a corpus to add counts and update models
        public double Iterate(string sObsFile, string sStaFile, string sOutFile,
            double dSmoothingValue, float fThreshold, bool fAlign,
            List<WordAlignedPair> lwa, double smoothing)
        {
            // Single-threaded form of Iterate.
            return Iterate(sObsFile, sStaFile, sOutFile, dSmoothingValue, fThreshold,
                fAlign, lwa, smoothing, 1);
        }
        
        /// <summary>
        /// Runs one EM iteration: gathers counts with EStep, merges per-thread jump counts,
        /// renormalizes every table and returns the summed log probability. With several threads,
        /// the thread of rank k handles lines whose 1-based number modulo the thread count equals
        /// k. Writing alignments is refused then, because each EStep would open sOutFile itself.
        /// </summary>
        public double Iterate(string sObsFile, string sStaFile, string sOutFile,
            double dSmoothingValue, float fThreshold, bool fAlign,
            List<WordAlignedPair> lwa, double smoothing, int threads)
        {
            m_imos.ClearLambdaC();
            if (fAlign && threads > 1)
            {
                throw new ArgumentException(
                    "Currently can't write alignments with more than one thread");
            }
            double dLogprob = 0.0;
            WordAlignedPair.Eval eval;
            // With one thread EStep adds counts straight into the aligner's own jump tables.
            if (threads == 1)
            {
                var dms = new DistortionModels
                {
                    Init = m_idmInit,
                    Steady = m_idm,
                    Final = m_idmFinal
                };
                eval = EStep(sObsFile, sStaFile, dSmoothingValue, fThreshold, fAlign,
                    lwa, sOutFile, 0, 1, dms, out dLogprob);
            }
            else
            {
                var ts = new System.Threading.Thread[threads];
                var dms = new DistortionModels[threads];
                var logprobs = new double[threads];
                var es = new WordAlignedPair.Eval[threads];
                for (int k = 0; k < threads; k++)
                {
                    int rank = k;
                    // Each thread clones the three jump tables, so its jump counts stay apart
                    // until the merge after Join; rank is copied to a local so each delegate keeps
                    // its own value instead of the shared loop variable.
                    ts[k] = new System.Threading.Thread(delegate()
                    {
                        dms[rank] = new DistortionModels
                        {
                            Init = m_idmInit.Clone(),
                            Steady = m_idm.Clone(),
                            Final = m_idmFinal.Clone()
                        };
                        es[rank] = EStep(sObsFile, sStaFile, dSmoothingValue, fThreshold, fAlign,
                            lwa, sOutFile, rank, threads, dms[rank], out logprobs[rank]);
                    });
                    ts[k].Start();
                }
                for (int k = 0; k < threads; k++)
                {
                    // Each thread is joined before its clones are read, so no clone is merged
                    // while its thread still writes to it.
                    ts[k].Join();
                    m_idmInit.AddCounts(dms[k].Init);
                    m_idm.AddCounts(dms[k].Steady);
                    m_idmFinal.AddCounts(dms[k].Final);
                }
                // Per-thread evaluation objects are combined with their + operator, and the log
                // probabilities are summed.
                eval = es.Aggregate((e1, e2) => e1 + e2);
                dLogprob = logprobs.Sum();
            } // if threads

            // Renormalize everything!
            ((ITTableStorage2)m_imos).ComputeNormalizedProbsFromCounts(smoothing, ObsrvVocab.Count);
            // The t-table was just recomputed from its counts with the given smoothing and
            // observed vocabulary size; the jump tables and, when enabled, the fertility model are
            // renormalized here too, so the next iteration's matrices use the new values.
            m_idm.RecomputeProbs();
            m_idmInit.RecomputeProbs();
            m_idmFinal.RecomputeProbs();
            if (this.UseFertilityModel)
            {
                m_fm.RecomputeProbs();
            }
            Logger.WriteLine(eval.ToString());
            Logger.WriteLine("Logprob : {0}", dLogprob);
            // Logs AER, precision and recall as percentages with two decimals, followed by the log
            // probability, on one line starting with @@.
            Logger.WriteLine("@@{0:0.00},{1:0.00},{2:0.00},{3}", 100.0 * eval.AER(), 100.0 * eval.Precision(), 100.0 * eval.Recall(), dLogprob);

            return dLogprob;
        }

        /// <summary>
        /// Streams both files in step, handles this rank's share of the lines, and runs
        /// AlignAndUpdate on each pair to add counts into dm and the shared t-table. Returns an
        /// evaluation object and, through dTotalLogprob, the sum of the per-pair log probabilities.
        /// </summary>
        private WordAlignedPair.Eval EStep(string sObsFile, string sStaFile,
            double dSmoothingValue, float fThreshold, bool fAlign,
            List<WordAlignedPair> lwa, string sOutFile, int rank, int stride,
            DistortionModels dm, out double dTotalLogprob)
        {
            StreamWriter swDump = null;
            if (fAlign)
            {
                // The writer is opened only when alignments are requested and closed after the
                // loop.
                swDump = new StreamWriter(sOutFile);
            }

            int liLine = 0;
            int iAlignDump = -1;
            // Number of reference alignments; the first this many lines are decoded even when
            // fAlign is false.
            int iNumAlignBins = lwa != null ? lwa.Count : 0;
            int iPairs = 0;
            dTotalLogprob = 0.0;
            int iStart = Environment.TickCount;
            int iEMTime = 0;

            var eval = new WordAlignedPair.Eval();

            var plinesObsSta = PairEnum<string, string>.E(
                FileEnum.GetLines(sObsFile), FileEnum.GetLines(sStaFile));
            foreach (Pair<string, string> pair in plinesObsSta)
            {
                liLine++;
                if (liLine % stride != rank) continue;
                List<int> liObsrv = new List<int>(VocabUtils.Tokenize(pair.First, m_vocabObs));
                // Empty sentences are skipped because the matrices and passes below index position
                // 0 and need at least one state word.
                if (liObsrv.Count == 0)
                {
                    Logger.WriteLine("Empty obsrv sentence at pair {0}; skipping.", liLine);
                    continue;
                }
                List<int> liState = new List<int>(VocabUtils.Tokenize(pair.Second, m_vocabSta));
                if (liState.Count == 0)
                {
                    Logger.WriteLine("Empty state sentence at pair {0}; skipping.", liLine);
                    continue;
                }

                bool fAlignPair = fAlign || liLine <= iAlignDump || liLine <= iNumAlignBins;

                int iEMStart = Environment.TickCount;
                // Start the E Step
                // Align and update step
                double dLogProbCur;
                // Adds this pair's counts into dm's tables and the t-table and, when fAlignPair is
                // set, also decodes the pair.
                WordAlignedPair ap = this.AlignAndUpdate(liObsrv, liState,
                    dSmoothingValue, fThreshold, fAlignPair,
                    dm.Init, dm.Steady, dm.Final, out dLogProbCur);
                // fAlign implies fAlignPair, so ap is not null here.
                if (fAlign)
                    ap.WriteAlignment(swDump);
                dTotalLogprob += dLogProbCur;
                int iEMEnd = Environment.TickCount;
                iEMTime += (iEMEnd - iEMStart);
                iPairs++;

            } // while read lines

            if (fAlign)
            {
                swDump.Close();
            }

            return eval;
        }

        // AlignFile aligns a corpus, and writes the result to a file
        public void AlignFile(string sObsFile, string sStaFile, string sOutFile,
            double dSmoothingValue, float fThreshold)
        {
            // Perform alignment, writing output to file
            using (StreamWriter swAlignments = new StreamWriter(sOutFile, false,
                new UTF8Encoding(true)))
            {
                // Pair numbers count from 1 and include empty pairs, so the number in an error
                // message matches the input line.
                int liLine = 0;
                var plinesObsSta = PairEnum<string, string>.E(
                    FileEnum.GetLines(sObsFile), FileEnum.GetLines(sStaFile));
                foreach (Pair<string, string> pair in plinesObsSta)
                {
                    liLine++;
                    List<int> liObsrv = new List<int>(VocabUtils.Tokenize(pair.First, m_vocabObs));
                    List<int> liState = new List<int>(VocabUtils.Tokenize(pair.Second, m_vocabSta));
                    // Pairs with an empty side still get an alignment with no links, so the output
                    // keeps one record per input pair.
                    if (liObsrv.Count == 0 || liState.Count == 0)
                    {
                        var ap = new WordAlignedPair(pair.First, pair.Second);
                        ap.WriteAlignment(swAlignments);
                        continue;
                    }
                    try
                    {
                        // Decodes with the configured AlignmentType; any failure is rethrown with
                        // the pair number attached.
                        WordAlignedPair ap = this.Align(liObsrv, liState, dSmoothingValue, fThreshold);
                        ap.WriteAlignment(swAlignments);
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Failed to align sentence pair " + liLine, e);
                    }
                }
            }
        }

        /// <summary>
        /// Writes a pruned lattice for each pair: the two input lines, desired and actual arc
        /// counts, the best score, a state summary and one line per arc, with records separated by
        /// a line of equals signs. density sets the arcs kept per observed word.
        /// </summary>
        public void LatticeAlignFile(string sObsFile, string sStaFile, string sOutFile, double density)
        {
            using (var swAlignments = new StreamWriter(sOutFile))
            {
                int liLine = 0;
                var plinesObsSta = PairEnum<string, string>.E(
                    FileEnum.GetLines(sObsFile), FileEnum.GetLines(sStaFile));
                foreach (Pair<string, string> pair in plinesObsSta)
                {
                    liLine++;
                    // Progress is logged and flushed every 100 pairs.
                    if (liLine % 100 == 0)
                    {
                        Logger.WriteLine(liLine.ToString());
                        Logger.Flush();
                    }
                    List<int> liObsrv = new List<int>(VocabUtils.Tokenize(pair.First, m_vocabObs));
                    List<int> liState = new List<int>(VocabUtils.Tokenize(pair.Second, m_vocabSta));
                    swAlignments.WriteLine(pair.First);
                    swAlignments.WriteLine(pair.Second);
                    if (liObsrv.Count == 0 || liState.Count == 0)
                    {
                        swAlignments.WriteLine("============");
                        continue;
                    }
                    Lattice lat = this.AlignToLattice(liObsrv, liState, density);
                    swAlignments.WriteLine("desired arc count: {0}", lat.DesiredArcCount);
                    swAlignments.WriteLine("actual arc count : {0}", lat.Arcs.Count);
                    swAlignments.WriteLine("best score       : {0}", lat.BestScore);
                    swAlignments.WriteLine("statecount={0} startstate={1} finalstates={2}",
                        lat.Arcs.Count, lat.StartState,
                        Statics.Join(Statics.Map(lat.FinalStates, (int i) => i.ToString()), " "));
                    swAlignments.WriteLine("fromstate tostate cost srcidx tgtidx srcword tgtword");
                    foreach (Arc a in lat.Arcs)
                    {
                        swAlignments.WriteLine("{0} {1} {2} {3} {4} {5} {6}",
                            a.FromState, a.ToState, a.RenormalizedScore, a.Obsrv, a.StateCur,
                            m_vocabObs[liObsrv[a.Obsrv]],
                            a.StateCur >= liState.Count ? "[]" : m_vocabSta[liState[a.StateCur]]);
                    }
                    swAlignments.WriteLine("============");
                }
            }
        }

        /// <summary>
        /// Writes a posterior table for each pair: the two input lines, the observed and state word
        /// counts, then one row per state word with that word and the posterior of each observed
        /// word aligning to it, and a last row of observed words. Null-state posteriors are not
        /// printed, so the values in one column can sum to less than one.
        /// </summary>
        public void PosteriorsFile(string sObsFile, string sStaFile, string sOutFile)
        {
            using (var sw = new StreamWriter(sOutFile))
            {
                int liLine = 0;
                var plines = PairEnum<string, string>.E(
                    FileEnum.GetLines(sObsFile), FileEnum.GetLines(sStaFile));
                foreach (var pair in plines)
                {
                    liLine++;
                    if (liLine % 100 == 0)
                    {
                        Logger.WriteLine(liLine.ToString());
                        Logger.Flush();
                    }
                    var liObsrv = new List<int>(VocabUtils.Tokenize(pair.First, m_vocabObs));
                    var liState = new List<int>(VocabUtils.Tokenize(pair.Second, m_vocabSta));
                    sw.WriteLine(pair.First);
                    sw.WriteLine(pair.Second);
                    // Hack to avoid Giza behavior...
                    sw.WriteLine(liObsrv.Count);
                    sw.WriteLine(liState.Count);
                    if (liObsrv.Count == 0 || liState.Count == 0)
                    {
                        // A pair with an empty side writes a blank line in place of the table.
                        sw.WriteLine();
                        continue;
                    }
                    Matrix<double> mT;
                    Matrix<double> mAlpha;
                    Matrix<double> mBeta;
                    Matrix<double> mInitJump;
                    Matrix<double> mJump;
                    Matrix<double> mFinalJump;
                    Matrix<double> mPosterior;
                    // Smoothing 1e-5 scales translation scores by 1 - 1e-5, and replaces all
                    // scores of an observed word whose translation scores are all zero.
                    ComputeLocalMarkovMatrices(
                        liObsrv, liState, 1e-5,
                        out mT, out mInitJump, out mJump, out mFinalJump);
                    ComputeForwardBackwardPosterior(
                        liObsrv, liState, out mAlpha, out mBeta, out mPosterior,
                        mT, mInitJump, mJump, mFinalJump);
                    for (int i = 0; i < liState.Count; ++i)
                    {
                        sw.Write("{0}", StateVocab[liState[i]]);
                        for (int j = 0; j < liObsrv.Count; ++j)
                        {
                            // mPosterior is indexed [observed position, HMM state], so here the
                            // row is j and the column i.
                            sw.Write("\t{0:0.00}", mPosterior[j, i]);
                        }
                        sw.WriteLine();
                    }
                    // TER script appears to expect this funky row at the end...
                    for (int j = 0; j < liObsrv.Count; ++j)
                    {
                        sw.Write("\t{0}", ObsrvVocab[liObsrv[j]]);
                    }
                    sw.WriteLine();
                    sw.WriteLine();
                }
            }
        }

        /// <summary>
        /// For each pair, lists state words whose posteriors above thresh cover more than one
        /// observed word in a compact span, one line per word as ##word: followed by those observed
        /// words. The header lines match PosteriorsFile.
        /// </summary>
        public void MultiwordsFile(string sObsFile, string sStaFile, double thresh, string sOutFile)
        {
            using (var sw = new StreamWriter(sOutFile))
            {
                int liLine = 0;
                var plines = PairEnum<string, string>.E(
                    FileEnum.GetLines(sObsFile), FileEnum.GetLines(sStaFile));
                foreach (var pair in plines)
                {
                    liLine++;
                    if (liLine % 100 == 0)
                    {
                        Logger.WriteLine(liLine.ToString());
                        Logger.Flush();
                    }
                    var liObsrv = new List<int>(VocabUtils.Tokenize(pair.First, m_vocabObs));
                    var liState = new List<int>(VocabUtils.Tokenize(pair.Second, m_vocabSta));
                    sw.WriteLine(pair.First);
                    sw.WriteLine(pair.Second);
                    // Hack to avoid Giza behavior...
                    sw.WriteLine(liObsrv.Count);
                    sw.WriteLine(liState.Count);
                    if (liObsrv.Count == 0 || liState.Count == 0)
                    {
                        sw.WriteLine();
                        continue;
                    }
                    Matrix<double> mT;
                    Matrix<double> mAlpha;
                    Matrix<double> mBeta;
                    Matrix<double> mInitJump;
                    Matrix<double> mJump;
                    Matrix<double> mFinalJump;
                    Matrix<double> mPosterior;
                    ComputeLocalMarkovMatrices(
                        liObsrv, liState, 1e-5,
                        out mT, out mInitJump, out mJump, out mFinalJump);
                    ComputeForwardBackwardPosterior(
                        liObsrv, liState, out mAlpha, out mBeta, out mPosterior,
                        mT, mInitJump, mJump, mFinalJump);
                    for (int i = 0; i < liState.Count; ++i)
                    {
                        // Collect the right-hand sides, and make sure they are compact.
                        var ctrTgt = new Counter<int>();
                        int first = -1;
                        bool compact = true;
                        // Walks the observed words left to right; each one above thresh must lie
                        // at most 2 positions after the previous one above thresh. Positions 3 and
                        // 5 keep the span compact, while 3 and 6 mark it not compact and stop the
                        // scan.
                        for (int j = 0; j < liObsrv.Count; ++j)
                        {
                            if (mPosterior[j, i] > thresh)
                            {
                                if (first != -1 && j - first > 2)
                                {
                                    compact = false;
                                    break;
                                }
                                first = j;
                                ctrTgt.Increment(liObsrv[j]);
                            }
                        }
                        // A line is written only when the counter holds more than one entry and
                        // the span stayed compact.
                        if (ctrTgt.Count > 1)
                        {
                            if (compact)
                            {
                                sw.Write("##{0}:", StateVocab[liState[i]]);
                                for (int j = 0; j < liObsrv.Count; ++j)
                                {
                                    if (mPosterior[j, i] > thresh)
                                    {
                                        sw.Write(" {0}", ObsrvVocab[liObsrv[j]]);
                                    }
                                }
                                sw.WriteLine();
                            }
                        }
                    }
                    sw.WriteLine();
                }
            }
        }

        // Align returns the word alignment between an observed and a state sequence
        public WordAlignedPair Align(List<int> liObsrv, List<int> liState,
            double dSmoothingValue, float fDecodingThreshold)
        {
            double dLogprob;
            return AlignHelper(liObsrv, liState, dSmoothingValue, fDecodingThreshold,
                    false, out dLogprob);
        }

        /// <summary>
        /// Same as Align but also returns the pair's log probability; with the GibbsMPM alignment
        /// type this form throws.
        /// </summary>
        public WordAlignedPair Align(List<int> liObsrv, List<int> liState,
            double dSmoothingValue, float fDecodingThreshold, out double totalLogprob)
        {
            return AlignHelper(liObsrv, liState, dSmoothingValue, fDecodingThreshold,
                    true, out totalLogprob);
        }

        /// <summary>
        /// Builds the sentence matrices with the given smoothing and decodes with m_at.
        /// totalLogprob is NaN when not requested under Viterbi and always NaN under GibbsMPM;
        /// PosteriorThreshold, MPM and DualDecomposition always return it.
        /// </summary>
        protected WordAlignedPair AlignHelper(List<int> liObsrv,
            List<int> liState, double dSmoothingValue,
            float fDecodingThreshold, bool computeTotal, out double totalLogprob)
        {
            // Compute shared model state.
            Matrix<double> mAlpha;
            Matrix<double> mBeta;
            Matrix<double> mPosterior;
            Matrix<int> mGibbs = null;
            Matrix<double> mT, mInitJump, mJump, mFinalJump;
            ComputeLocalMarkovMatrices(liObsrv, liState, dSmoothingValue,
                out mT, out mInitJump, out mJump, out mFinalJump);
            switch (m_at)
            {
                case AlignmentType.Viterbi:
                    if (computeTotal)
                    {
                        // A forward pass alone gives the total probability; the Viterbi path is
                        // computed separately below.
                        mAlpha = ComputeForward(liObsrv.Count, liState.Count, mT, mInitJump, mJump);
                        totalLogprob = ComputeLogprob(liObsrv.Count, liState.Count, mAlpha, mFinalJump);
                    }
                    else
                    {
                        totalLogprob = double.NaN;
                    }
                    return ViterbiAlignment(liObsrv, liState, mT, mInitJump, mJump, mFinalJump);
                case AlignmentType.PosteriorThreshold:
                    totalLogprob = ComputeForwardBackwardPosterior(
                        liObsrv, liState, out mAlpha, out mBeta, out mPosterior,
                        mT, mInitJump, mJump, mFinalJump);
                    return PosteriorThresholdAlignment(liObsrv, liState, mPosterior);
                case AlignmentType.MPM:
                    totalLogprob = ComputeForwardBackwardPosterior(
                        liObsrv, liState, out mAlpha, out mBeta, out mPosterior,
                        mT, mInitJump, mJump, mFinalJump);
                    return MPMAlignment(liObsrv, liState, mPosterior);
                case AlignmentType.GibbsMPM:
                    if (computeTotal)
                    {
                        throw new Exception("can't comptue total with gibbs...");
                    }
                    totalLogprob = double.NaN;
                    // Collect Gibbs samples, and take the MPM alignment at the end
                    List<int> liStates;
                    double dLogprob = 0.0;
                    // The chain starts from the Viterbi path or from random aligned positions in
                    // 0..I-1.
                    if (GibbsInitWithViterbi)
                    {
                        liStates = ViterbiStateSequence(liObsrv, liState, mT, mInitJump, mJump,
                            mFinalJump, out dLogprob);
                    }
                    else
                    {
                        liStates = new List<int>(liObsrv.Count);
                        for (int i = 0; i < liObsrv.Count; ++i)
                        {
                            liStates.Add((int)(m_irandom.NextRandom() % liState.Count));
                        }
                    }
                    for (int i = 0; i < GibbsBurnIn; ++i)
                    {
                        GibbsSampleOnSequence(liObsrv, liState, liStates, mT, mInitJump, mJump, mFinalJump);
                    }
                    // Visit counts per observed position over all 2I states, filled only from kept
                    // sweeps after burn-in; the decoded alignment takes each position's most
                    // visited state.
                    mGibbs = new Matrix<int>(liObsrv.Count, liState.Count * 2);
                    for (int i = 0; i < GibbsSamples; ++i)
                    {
                        GibbsSampleOnSequence(liObsrv, liState, liStates, mT, mInitJump, mJump, mFinalJump);
                        if (i % GibbsTread == 0)
                        {
                            for (int j = 0; j < liStates.Count; ++j)
                            {
                                mGibbs[j, liStates[j]]++;
                            }
                        }
                    }
                    return GibbsMPMAlignment(liObsrv, liState, mGibbs);
                // Decodes with dual decomposition and keeps the HMM side's path; null states on it
                // give no link.
                case AlignmentType.DualDecomposition:
                    List<int> states = DualDecompositionAlignment(
                        liObsrv, liState, mT, mInitJump, mJump, mFinalJump, out totalLogprob);
                    return this.WordAlignmentFromStateSequence(liObsrv, liState, states);
                default:
                    throw new Exception("Unknown alignment type!");
            }
        }

        /// <summary>
        /// Builds matrices with smoothing 1e-9 and prunes them into a lattice of about density arcs
        /// per observed word.
        /// </summary>
        public Lattice AlignToLattice(List<int> liObsrv, List<int> liState, double density)
        {
            Matrix<double> mT, mInitJump, mJump, mFinalJump;
            this.ComputeLocalMarkovMatrices(liObsrv, liState, 1e-9,
                out mT, out mInitJump, out mJump, out mFinalJump);
            return ComputeLattice(liObsrv.Count, liState.Count, mT, mInitJump, mJump, mFinalJump, density);
        }

        // Align and update performs an alignment, and updates a model based on EM
        public WordAlignedPair AlignAndUpdate(List<int> liObsrv, List<int> liState,
            double dSmoothingValue, double fThreshold, bool fAlign, out double dLogprob)
        {
            // Uses the aligner's own jump tables as count targets.
            return AlignAndUpdate(liObsrv, liState, dSmoothingValue, fThreshold,
                fAlign, this.m_idmInit, this.m_idm, this.m_idmFinal, out dLogprob);
        }

        /// <summary>
        /// Gathers this pair's counts according to m_ut, then decodes according to m_at when fAlign
        /// is set. Decoders need what the update produced: PosteriorThreshold and MPM read
        /// mPosterior, which only the Exact update fills; GibbsMPM reads mGibbs, filled only by the
        /// Gibbs update; DualDecomposition reads liStates, which the Exact update leaves null.
        /// </summary>
        public WordAlignedPair AlignAndUpdate(List<int> liObsrv, List<int> liState,
            double dSmoothingValue, double fThreshold, bool fAlign,
            SimpleDistortionModel dmInit, SimpleDistortionModel dmSteady,
            SimpleDistortionModel dmFinal, out double dLogprob)
        {
            // Instantiate shared model state.
            Matrix<double> mAlpha;
            Matrix<double> mBeta;
            Matrix<double> mPosterior;
            Matrix<double> mT, mInitJump, mJump, mFinalJump;
            Matrix<int> mGibbs = null;
            dLogprob = 0.0;
            List<int> liStates = null;
            switch (m_ut)
            {
                case UpdateType.Exact:
                    // Exact update: full forward-backward; counts are added only when the log
                    // probability is finite, so a pair that cannot be scored is logged and adds
                    // nothing.
                    dLogprob = AlignStats(liObsrv, liState, dSmoothingValue,
                        out mAlpha, out mBeta, out mPosterior, out mT, out mInitJump,
                        out mJump, out mFinalJump);
                    if (double.IsNaN(dLogprob) || double.IsInfinity(dLogprob))
                    {
                        Logger.WriteLine("Invalid LogProb detected : {0}", dLogprob);
                    }
                    else
                    {
                        AddFracCountsExact(liObsrv, liState, mAlpha, mBeta, mPosterior, mT,
                            mInitJump, mJump, mFinalJump, dmInit, dmSteady, dmFinal, dLogprob);
                    }
                    break;
                case UpdateType.Viterbi:
                    // Viterbi update: one full unit of count along the single best path.
                    ComputeLocalMarkovMatrices(liObsrv, liState, dSmoothingValue,
                        out mT, out mInitJump, out mJump, out mFinalJump);
                    liStates = ViterbiStateSequence(liObsrv, liState, mT, mInitJump, mJump, mFinalJump,
                        out dLogprob);
                    // AddFracCountsFromStateSequence writes into the aligner's own tables, not
                    // into the dmInit, dmSteady and dmFinal arguments.
                    AddFracCountsFromStateSequence(liObsrv, liState, liStates, 1.0);
                    mPosterior = null;
                    break;
                case UpdateType.Gibbs:
                    // Gibbs update: each kept sweep after burn-in adds one unit of count along the
                    // current sample, so with the defaults a pair contributes 200 units. dLogprob
                    // stays 0 unless the chain starts from Viterbi.
                    ComputeLocalMarkovMatrices(liObsrv, liState, dSmoothingValue,
                        out mT, out mInitJump, out mJump, out mFinalJump);
                    if (GibbsInitWithViterbi)
                    {
                        liStates = ViterbiStateSequence(liObsrv, liState, mT, mInitJump, mJump, mFinalJump,
                            out dLogprob);
                    }
                    else
                    {
                        liStates = new List<int>(liObsrv.Count);
                        for (int i = 0; i < liObsrv.Count; ++i)
                        {
                            liStates.Add((int)(m_irandom.NextRandom() % liState.Count));
                        }
                    }
                    for (int i = 0; i < GibbsBurnIn; ++i)
                    {
                        GibbsSampleOnSequence(liObsrv, liState, liStates, mT, mInitJump, mJump, mFinalJump);
                    }
                    // mGibbs is filled alongside the counts so a GibbsMPM decode below can use the
                    // same samples.
                    mGibbs = new Matrix<int>(liObsrv.Count, liState.Count * 2);
                    for (int i = 0; i < GibbsSamples; ++i)
                    {
                        GibbsSampleOnSequence(liObsrv, liState, liStates, mT, mInitJump, mJump, mFinalJump);
                        if (i % GibbsTread == 0)
                        {
                            AddFracCountsFromStateSequence(liObsrv, liState, liStates, 1.0);
                            for (int j = 0; j < liStates.Count; ++j)
                            {
                                mGibbs[j, liStates[j]]++;
                            }
                        }
                    }
                    mPosterior = null;
                    break;
                case UpdateType.DualDecompositionMax:
                    // Dual decomposition update: one unit of count along the HMM side's path,
                    // including fertility counts when UseFertilityModel is set.
                    ComputeLocalMarkovMatrices(liObsrv, liState, dSmoothingValue,
                        out mT, out mInitJump, out mJump, out mFinalJump);
                    liStates = DualDecompositionAlignment(liObsrv, liState, mT,
                        mInitJump, mJump, mFinalJump, out dLogprob);
                    AddFracCountsFromStateSequence(liObsrv, liState, liStates, 1.0);
                    mPosterior = null;
                    break;
                default:
                    throw new Exception("Unknown update type!");
            }
            // Training passes fAlign false for most pairs and gets null back.
            if (false == fAlign)
            {
                // Done!
                return null;
            }
            switch (m_at)
            {
                case AlignmentType.Viterbi:
                    return ViterbiAlignment(liObsrv, liState, mT, mInitJump, mJump, mFinalJump);
                case AlignmentType.PosteriorThreshold:
                    return PosteriorThresholdAlignment(liObsrv, liState, mPosterior);
                case AlignmentType.MPM:
                    return MPMAlignment(liObsrv, liState, mPosterior);
                case AlignmentType.GibbsMPM:
                    return GibbsMPMAlignment(liObsrv, liState, mGibbs);
                case AlignmentType.DualDecomposition:
                    return WordAlignmentFromStateSequence(liObsrv, liState, liStates);
                default:
                    throw new Exception("Unknown alignment type!");
            }
        } // ::AlignAndUpdate

        /// <summary>
        /// Turns Gibbs visit counts into links through the most visited state at each position;
        /// null states give no link.
        /// </summary>
        private WordAlignedPair GibbsMPMAlignment(List<int> liObsrv, List<int> liState,
            Matrix<int> mGibbs)
        {
            return WordAlignmentFromStateSequence(liObsrv, liState,
                GibbsMPMStateSeq(liObsrv, liState, mGibbs));
        }

        /// <summary>
        /// Picks, for each observed position, the state with the highest visit count over all 2I
        /// states; ties keep the lowest index because the comparison is strict, and a row of zeros
        /// yields state 0.
        /// </summary>
        private List<int> GibbsMPMStateSeq(List<int> liObsrv, List<int> liState,
            Matrix<int> mGibbs)
        {
            var liStateSeq = new List<int>(liObsrv.Count);
            for (int i = 0; i < liObsrv.Count; ++i)
            {
                int maxState = -1;
                int maxCount = -1;
                for (int j = 0; j < (liState.Count * 2); ++j)
                {
                    if (mGibbs[i, j] > maxCount)
                    {
                        maxState = j;
                        maxCount = mGibbs[i, j];
                    }
                }
                liStateSeq.Add(maxState);
            }
            return liStateSeq;
        }

        // Use gibbs sampling to update a sequence in place
        private void GibbsSampleOnSequence(List<int> liObsrv, List<int> liState,
            List<int> liStates, Matrix<double> mT,
            Matrix<double> mInitJump, Matrix<double> mJump,
            Matrix<double> mFinalJump)
        {
            int iObsC = liObsrv.Count;
            int iStaC = liState.Count;
            double[] rgdDist = new double[iStaC * 2];
            // Sampling is unstable for short sequences (i.e. test sentences).
            // For HMM alignment we should have pretty good initial alignments
            // from the Viterbi alignment.
            if(iObsC == 1) {
                // Draw from T-table
                int i = 0;
                // With one observed word there are no neighbours: each candidate is weighted by
                // start jump, the fertility score for one word (aligned states only), translation
                // score and end jump.
                for (int j = 0; j < iStaC * 2; ++j)
                {
                    rgdDist[j] = mInitJump[0, j] * (j < iStaC ? m_fm.FertilityProb(liState[j], 1) : 1.0) * mT[i, Math.Min(j, iStaC)] * mFinalJump[0, j];
                }
                liStates[i] = SampleFromDistribution(rgdDist);
                return;
            }

            // Build the fertility counts
            var rgiFert = new List<int>(iStaC);
            // Fertility counts start from the current sequence; null states are not counted.
            for (int i = 0; i < iStaC; ++i)
            {
                rgiFert.Add(0);
            }
            for (int i = 0; i < iObsC; ++i)
            {
                if (liStates[i] < iStaC) rgiFert[liStates[i]]++;
            }

            // Position 0 is handled apart because its left factor is the start jump instead of a
            // jump from a previous state.
            int iStateCur = 0;
            if(liStates[iStateCur] < iStaC)
            {
                // Remove the left fertility terms for the first position
                rgiFert[liStates[iStateCur]]--;
            }
            // Removing the current state s divides out fert(n+1) and multiplies in fert(n), n
            // being its count without this position. The factor is the same for every candidate,
            // so it scales the distribution without changing it, and for candidate s it cancels
            // that candidate's own ratio exactly.
            double dLeftFertTerm = 1.0;
            if (UseFertilityModel && liStates[iStateCur] < iStaC)
            {
                // Remove the right fertility terms for the first position
                dLeftFertTerm /= m_fm.FertilityProb(liState[liStates[iStateCur]],
                    rgiFert[liStates[iStateCur]] + 1);
                dLeftFertTerm *= m_fm.FertilityProb(liState[liStates[iStateCur]],
                    rgiFert[liStates[iStateCur]]);
            }
            for (int i = 0; i < (iStaC * 2); ++i)
            {
                double dFertTerm = dLeftFertTerm;
                // An aligned candidate whose count would go from n to n+1 gains fert(n+1)/fert(n);
                // null candidates get no fertility factor.
                if (UseFertilityModel && i < iStaC)
                {
                    dFertTerm /= m_fm.FertilityProb(liState[i], rgiFert[i]);
                    dFertTerm *= m_fm.FertilityProb(liState[i], rgiFert[i] + 1);
                }
                rgdDist[i] = mInitJump[0, i] * dFertTerm * mT[iStateCur, Math.Min(i, iStaC)] *
                    mJump[i, liStates[iStateCur + 1]];
            }
            // The drawn state is counted back in before the next position, so later positions see
            // the updated counts.
            liStates[iStateCur] = SampleFromDistribution(rgdDist);
            if (liStates[iStateCur] < iStaC)
            {
                // Add the left fertility terms for the first position
                rgiFert[liStates[iStateCur]]++;
            }

            // Interior positions use the jump from the already resampled left neighbour and the
            // jump to the not yet resampled right neighbour. With two observed words this loop
            // never runs and iStateCur stays 1, the last position.
            for (iStateCur = 1; iStateCur < (iObsC - 1); iStateCur++)
            {
                if (liStates[iStateCur] < iStaC)
                {
                    // Remove the left fertility terms for the interior position
                    rgiFert[liStates[iStateCur]]--;
                }
                double dInteriorFertTerm = 1.0;
                if(this.UseFertilityModel && liStates[iStateCur] < iStaC)
                {
                    // Remove the right fertility terms for the interior position
                    dInteriorFertTerm /= m_fm.FertilityProb(liState[liStates[iStateCur]],
                       rgiFert[liStates[iStateCur]] + 1);
                    dInteriorFertTerm *= m_fm.FertilityProb(liState[liStates[iStateCur]],
                        rgiFert[liStates[iStateCur]]);
                }
                for (int i = 0; i < (iStaC * 2); ++i)
                {
                    double dFertTerm = dInteriorFertTerm;
                    if (UseFertilityModel && i < iStaC)
                    {
                        dFertTerm /= m_fm.FertilityProb(liState[i], rgiFert[i]);
                        dFertTerm *= m_fm.FertilityProb(liState[i], rgiFert[i] + 1);
                    }
                    rgdDist[i] = mJump[liStates[iStateCur - 1], i] * dFertTerm *
                        mT[iStateCur, Math.Min(i, iStaC)] *
                        mJump[i, liStates[iStateCur + 1]];
                }
                liStates[iStateCur] = SampleFromDistribution(rgdDist);
                if (liStates[iStateCur] < iStaC)
                {
                    // Add the left fertility terms for the interior position
                    rgiFert[liStates[iStateCur]]++;
                }
            }

            // iStateCur is now iObsC - 1; the last position uses the end jump in place of a right
            // neighbour.
            if (liStates[iStateCur] < iStaC)
            {
                // Remove the left fertility terms for the final position
                rgiFert[liStates[iStateCur]]--;
            }
            double dRightFert = 1.0;
            if (this.UseFertilityModel && liStates[iStateCur] < iStaC)
            {
                // Remove the right fertility terms for the final position
                dRightFert /= m_fm.FertilityProb(liState[liStates[iStateCur]], rgiFert[liStates[iStateCur]] + 1);
                dRightFert *= m_fm.FertilityProb(liState[liStates[iStateCur]], rgiFert[liStates[iStateCur]]);
            }
            for (int i = 0; i < (iStaC * 2); ++i)
            {
                double dFertTerm = dRightFert;
                if (this.UseFertilityModel && i < iStaC)
                {
                    dFertTerm /= m_fm.FertilityProb(liState[i], rgiFert[i]);
                    dFertTerm *= m_fm.FertilityProb(liState[i], rgiFert[i] + 1);
                }
                rgdDist[i] = mJump[liStates[iStateCur - 1], i] * dFertTerm *
                    mT[iStateCur, Math.Min(i, iStaC)] * mFinalJump[0, i];
            }
            liStates[iStateCur] = SampleFromDistribution(rgdDist);
            if (liStates[iStateCur] < iStaC)
            {
                // Add the left fertility terms for the final position
                rgiFert[liStates[iStateCur]]++;
            }
        }

        // Sample from a discrete prob. distribution over {0, ..., distro.length-1}
        private int SampleFromDistribution(double[] rgd)
        {
            // Draws index i with probability rgd[i]/sum by scaling a random draw, divided by
            // uint.MaxValue, into [0, sum] and walking the cumulative weights. For rgd = {1, 3}
            // and a draw at half the range the target is 2: it exceeds 1, leaves 1, which fits
            // within 3, so index 1 is returned. Negative weights throw, an all-zero distribution
            // gives a uniform index, and NaN weights reach the final exception.
            double dSum = 0.0;
            foreach(var d in rgd)
            {
                if(d < 0.0) throw new Exception("bad distribution!");
                dSum += d;
            }
            if (dSum == 0.0)
            {
                return (int)(m_irandom.NextRandom() % rgd.Length);
            }
            double dCur = ((double)m_irandom.NextRandom() * dSum) / ((double)uint.MaxValue);
            for (int i = 0; i < rgd.Length; i++)
            {
                if (dCur <= rgd[i])
                {
                    return i;
                }
                dCur -= rgd[i];
            }
            throw new Exception("Failed to generate random state!");
        }

        /// <summary>
        /// Tabulates fert[i, n] = FertilityProb(state word i, n) for n from 0 to J, the largest
        /// possible fertility, then runs the static solver with MaxDualDecompositionIterations.
        /// </summary>
        public List<int> DualDecompositionAlignment(List<int> liObsrv,
            List<int> liState, Matrix<double> mT,
            Matrix<double> mInitJump, Matrix<double> mJump, Matrix<double> mFinalJump,
            out double logprob)
        {
            var fert = new Matrix<double>(liState.Count, liObsrv.Count + 1);
            for (int i = 0; i < liState.Count; ++i)
            {
                for (int j = 0; j < (liObsrv.Count + 1); ++j)
                {
                    fert[i, j] = m_fm.FertilityProb(liState[i], j);
                }
            }
            return DualDecompositionAlignment(liObsrv, liState, mT, mInitJump, mJump, mFinalJump,
                fert, MaxDualDecompositionIterations, out logprob);
        }

        /// <summary>
        /// Looks for an HMM path that also fits the fertility model, by Lagrangian relaxation. mT
        /// is split as sqrt(mT)·exp(u) for the HMM side and sqrt(mT)·exp(-u) for the fertility
        /// side, so the two always multiply back to mT. Each round solves both sides exactly, stops
        /// when they agree or after maxIter rounds, and otherwise moves u toward agreement. The
        /// returned path and logprob, the dual value, come from the last round.
        /// </summary>
        public static List<int> DualDecompositionAlignment(List<int> liObsrv,
            List<int> liState, Matrix<double> mT,
            Matrix<double> mInitJump, Matrix<double> mJump, Matrix<double> mFinalJump,
            Matrix<double> mFertility, int maxIter, out double logprob)
        {
            var multiplier = MapMatrix(mT, (double x) => Math.Sqrt(x));
            var tprime = new Matrix<double>(mT.Rows, mT.Cols);
            var fertprime = new Matrix<double>(mT.Rows, mT.Cols);
            var multgrad = new Matrix<double>(mT.Rows, mT.Cols);

            // Counts rounds whose dual did not drop below the best so far; the step size
            // 1/(stagnantIters+1) goes 1, 1/2, 1/3 as progress stalls.
            int stagnantIters = 0;
            double bestdual = 0;
            
            int iter = 1;
            while (true)
            {
                double stepsize = 1.0 / (stagnantIters + 1);
                MixMatrices(multiplier, 1.0, multgrad, tprime);
                double hmmlogprob;
                var viterbi = HMMAligner.ViterbiStateSequence(liObsrv, liState, tprime, mInitJump,
                    mJump, mFinalJump, out hmmlogprob);
                MixMatrices(multiplier, -1.0, multgrad, fertprime);
                double fertlogprob;
                var fertbest = MaxFertilityAssignment(liObsrv, liState, fertprime, mFertility, out fertlogprob);
                if (DebugDualDecomposition)
                {
                    var table = new Matrix<char>(liObsrv.Count, liState.Count);
                    for (int i = 0; i < table.Rows; ++i)
                    {
                        for (int j = 0; j < table.Cols; ++j)
                        {
                            table[i, j] = ' ';
                        }
                    }
                    for (int i = 0; i < viterbi.Count; ++i)
                    {
                        var left = viterbi[i];
                        if(left < table.Rows) table[i, left] = '<';
                        foreach (var right in fertbest[i])
                        {
                            if (table[i, right] == '<')
                            {
                                table[i, right] = 'X';
                            }
                            else
                            {
                                table[i, right] = '>';
                            }
                        }
                    }
                    Logger.WriteLine(table.PrettyPrint());
                    Logger.WriteLine("viterbi logprob   + lagrangian : {0}", hmmlogprob);
                    Logger.WriteLine("fertility logprob + lagrangian : {0}", fertlogprob);
                }
                // The dual value is the sum of both sides' best log scores under the current
                // multipliers.
                var dual = hmmlogprob + fertlogprob;
                // Stops on agreement or at maxIter; either way the HMM side's path is returned and
                // ovsIterations records the number of rounds.
                if (iter == maxIter || ConsistentAlignments(viterbi, fertbest, liState.Count))
                {
                    if (DebugDualDecomposition)
                    {
                        var primal = HMMAligner.ComputePrimal(liObsrv, liState, mT, mInitJump,
                            mJump, mFinalJump, mFertility, viterbi, fertbest);
                        Logger.WriteLine("primal = {0}", primal);
                        Logger.WriteLine("dual   = {0}", dual);
                    }
                    logprob = dual;
                    ovsIterations.AddItem(iter);
                    return viterbi;
                }
                else
                {
                    // Update the gradient constraints.
                    for (int i = 0; i < viterbi.Count; ++i)
                    {
                        // Subgradient step: where the HMM picks word j for position i, u[i, j]
                        // drops by the step, lowering the HMM side's score for that pick and
                        // raising the fertility side's; where the fertility side picks it, u
                        // rises. A pick both sides share changes by -step + step = 0.
                        int left = viterbi[i];
                        if (left < liState.Count)
                        {
                            multgrad[i, left] = multgrad[i, left] - stepsize;
                        }
                        foreach (var right in fertbest[i])
                        {
                            multgrad[i, right] = multgrad[i, right] + stepsize;
                        }
                    }
                    if (DebugDualDecomposition)
                    {
                        Logger.WriteLine(multgrad.PrettyPrint());
                        var primal = ComputePrimal(liObsrv, liState, mT, mInitJump,
                            mJump, mFinalJump, mFertility, viterbi, fertbest);
                        Logger.WriteLine("primal = {0}", primal);
                        Logger.WriteLine("dual   = {0}", dual);
                    }
                    // A round counts as progress only when its dual is below every earlier one.
                    if (dual < bestdual)
                    {
                        bestdual = dual;
                    }
                    else
                    {
                        ++stagnantIters;
                    }
                    ++iter;
                }
            }
        }

        /// <summary>
        /// Scores a path under the original model: start, jump, translation and end log scores
        /// along liViterbi, plus the log fertility score of each state word's visit count. It is
        /// called only for debug logging.
        /// </summary>
        private static double ComputePrimal(List<int> liObsrv,
            List<int> liState, Matrix<double> mT,
            Matrix<double> mInitJump, Matrix<double> mJump, Matrix<double> mFinalJump,
            Matrix<double> mFertility, List<int> liViterbi,
            List<List<int>> lliFertBest)
        {
            // Compute that actual score
            double sum = 0;
            sum += Math.Log(mInitJump[0, liViterbi[0]])
                + Math.Log(mT[0, liViterbi[0]]);
            var visits = new int[liState.Count];
            if (liViterbi[0] < liState.Count) ++visits[liViterbi[0]];
            for (int i = 1; i < liObsrv.Count; ++i)
            {
                if (liViterbi[i] < liState.Count) ++visits[liViterbi[i]];
                sum += Math.Log(mJump[liViterbi[i - 1], liViterbi[i]])
                    + Math.Log(mT[i, liViterbi[i]]);
            }
            sum += Math.Log(mFinalJump[0, liViterbi[liObsrv.Count - 1]]);
            for (int i = 0; i < liState.Count; ++i)
            {
                sum += Math.Log(mFertility[i, visits[i]]);
            }
            return sum;
        }

        // Assign fertilities to maximize (log)score
        public static List<List<int>> MaxFertilityAssignment(List<int> liObsrv,
            List<int> liState, Matrix<double> mT,
            Matrix<double> mFertility, out double fertilityLogProb)
        {
            // Solves the fertility side separately for each state word j: with observed positions
            // sorted by their score for j in descending order, fertility n scores the product of
            // the n best scores times mFertility[j, n], and the best n assigns j to those
            // positions. For scores {0.6, 0.3, 0.1} and fertility probabilities {0.1, 0.5, 0.3,
            // 0.1} the candidates are 0.1, 0.3, 0.054 and 0.0018, so only the 0.6 position gets j.
            // A position may end with no words or several.
            var liLiResults = new List<List<int>>();
            for (int i = 0; i < liObsrv.Count; ++i)
            {
                liLiResults.Add(new List<int>());
            }
            fertilityLogProb = 0.0;
            for (int j = 0; j < liState.Count; ++j)
            {
                // Sort the foreign words by their cost so that
                // we can incrementally compute alignment
                // probability.
                var liSortedCost = new List<KeyValuePair<int,double>>();
                for (int i = 0; i < liObsrv.Count; ++i)
                {
                    liSortedCost.Add(new KeyValuePair<int, double>(i, mT[i, j]));
                }
                // Math.Sign of the difference sorts by descending score.
                liSortedCost.Sort((p1, p2) => Math.Sign(p2.Value - p1.Value));
                double prodUnaligned = 1.0;
                var argmaxfert = new Argmax<double, int>();
                for (int fert = 0; fert <= liSortedCost.Count; ++fert)
                {
                    if (fert > 0)
                    {
                        prodUnaligned *= liSortedCost[fert - 1].Value;
                    }
                    var score = prodUnaligned * mFertility[j, fert];
                    argmaxfert.Update(score, fert);
                }
                // The log of each state word's best score is added into fertilityLogProb.
                fertilityLogProb += Math.Log(argmaxfert.Value);
                for (int i = 0; i < argmaxfert.Backtrace; ++i)
                {
                    var index = liSortedCost[i].Key;
                    liLiResults[index].Add(j);
                }
            }
            return liLiResults;
        }

        /// <summary>
        /// True only when both solutions agree at every position: a position the HMM sends to a
        /// null state (index at least nullPos) has no fertility assignment, and every other
        /// position has exactly one, equal to the HMM's word.
        /// </summary>
        private static bool ConsistentAlignments(List<int> liViterbi,
            List<List<int>> lliFertBest, int nullPos)
        {
            for (int i = 0; i < liViterbi.Count; ++i)
            {
                if (liViterbi[i] >= nullPos)
                {
                    if (lliFertBest[i].Count != 0)
                    {
                        return false;
                    }
                    continue;
                }
                if (lliFertBest[i].Count != 1)
                {
                    return false;
                }
                if (lliFertBest[i][0] != liViterbi[i])
                {
                    return false;
                }
            }
            return true;
        }

        // Interpolate in probability space
        private static void MixMatrices(Matrix<double> m1, 
            double w2, Matrix<double> m2, Matrix<double> result)
        {
            // Sets result = m1 · exp(w2 · m2) element by element; rows come from m1 and columns
            // from m2, so the three matrices are expected to share a shape.
            for (int i = 0; i < m1.Rows; ++i)
            {
                for (int j = 0; j < m2.Cols; ++j)
                {
                    result[i, j] = m1[i, j] * Math.Exp(w2 * m2[i, j]);
                }
            }
        }

        /// <summary>
        /// Applies f to each element, producing a new matrix of the same size.
        /// </summary>
        private static Matrix<U> MapMatrix<T, U>(Matrix<T> m, Func<T, U> f)
        {
            var result = new Matrix<U>(m.Rows, m.Cols);
            for (int i = 0; i < m.Rows; ++i)
            {
                for (int j = 0; j < m.Cols; ++j)
                {
                    result[i, j] = f(m[i, j]);
                }
            }
            return result;
        }

        // Use the Viterbi algorithm to extract the best alignment
        public WordAlignedPair ViterbiAlignment(
            List<int> liObsrv, List<int> liState,
            Matrix<double> mT,
            Matrix<double> mInitJump, Matrix<double> mJump, Matrix<double> mFinalJump)
        {
            // The Viterbi path's log probability is stored as the alignment score.
            double dLogprob;
            var liStates = HMMAligner.ViterbiStateSequence(liObsrv, liState, mT, mInitJump,
                mJump, mFinalJump, out dLogprob);
            var ap = this.WordAlignmentFromStateSequence(liObsrv, liState, liStates);
            ap.AlignmentScore = dLogprob;
            return ap;
        }

        public WordAlignedPair WordAlignmentFromStateSequence(
            List<int> liObsrv, List<int> liState,
            List<int> liStates)
        {
            int iObsC = liObsrv.Count;
            int iStaC = liState.Count;
            var ap = new WordAlignedPair(VocabUtils.Untokenize(liObsrv, m_vocabObs),
                VocabUtils.Untokenize(liState, m_vocabSta));
            // Add bi-edges
            for (int i = 0; i < iObsC; i++)
            {
                int iState = liStates[i];
                if (iState < iStaC)
                {
                    ap.AddAssoc(new WordAlignedPair.Association(
                        WordAlignedPair.AssociationType.Bidi, i, iState));
                }
            }
            return ap;
        }

        public static List<int> ViterbiStateSequence(
            List<int> liObsrv, List<int> liState,
            Matrix<double> mT,
            Matrix<double> mInitJump, Matrix<double> mJump, Matrix<double> mFinalJump,
            out double dLogprob)
        {
            Matrix<int> mBack = new Matrix<int>(liObsrv.Count, liState.Count * 2);
            Matrix<double> mViterbi = new Matrix<double>(liObsrv.Count, liState.Count * 2);
            int iObsC = liObsrv.Count;
            int iStaC = liState.Count;

            // Initialize first cell
            for (int i = 0; i < iStaC; ++i)
            {
                // Row 0 back pointers are -1; they are never followed because the backtrace stops
                // once it holds one state per position.
                mBack[0, i] = -1;
                mBack[0, i + iStaC] = -1;
                mViterbi[0, i] = mInitJump[0, i] * mT[0, i];
                mViterbi[0, i + iStaC] = mInitJump[0, i + iStaC] * mT[0, iStaC];
            }

            // Fill in matrix
            for (int i = 1; i < iObsC; ++i)
            {
                for (int j = 0; j < (iStaC * 2); ++j)
                {
                    // Find the max pathway
                    int iMax = -1;
                    double dMax = Double.NegativeInfinity;
                    for (int k = 0; k < (iStaC * 2); ++k)
                    {
                        double dCur = mViterbi[i - 1, k];
                        dCur *= mJump[k, j];
                        if (dCur > dMax)
                        {
                            dMax = dCur;
                            iMax = k;
                        }
                    }
                    // Products here are never negative, so any number beats negative infinity;
                    // iMax stays -1 only if every candidate is NaN.
                    if (iMax == -1)
                    {
                        throw new Exception("Bad viterbi!");
                    }

                    // Compute score
                    dMax *= mT[i, Math.Min(iStaC, j)];

                    // Fill in matrix
                    mViterbi[i, j] = dMax;
                    mBack[i, j] = iMax;
                }
            } // for i

            // Find best state in the final matrix (forward alignment)
            int iCur = iObsC - 1;
            double dBestPath = Double.NegativeInfinity;
            int iBestState = -1;
            for (int i = 0; i < (iStaC * 2); ++i)
            {
                double dTemp = mViterbi[iCur, i];
                dTemp *= mFinalJump[0, i];
                // The end jump is written back into the last row, so that row holds full path
                // scores.
                mViterbi[iCur, i] = dTemp;
                if (mViterbi[iCur, i] > dBestPath)
                {
                    iBestState = i;
                    dBestPath = mViterbi[iCur, i];
                }
            }
            if (iBestState == -1)
            {
                throw new Exception("Bad viterbi!");
            }
            // A best path of probability 0 gives negative infinity here.
            dLogprob = Math.Log(dBestPath);

            // Backtrace
            var rgAnsStateSeq = new List<int>(iObsC);
            // For three observed words the loop collects the states of positions 2, 1 and 0 and
            // then reverses them.
            while (true)
            {
                if (iBestState == -1)
                {
                    throw new Exception("Bad viterbi!");
                }
                rgAnsStateSeq.Add(iBestState);
                if (rgAnsStateSeq.Count == iObsC) break;
                iBestState = mBack[iCur, iBestState];
                iCur--;
            }
            rgAnsStateSeq.Reverse();
            return rgAnsStateSeq;
        }

        /// <summary>
        /// Links each observed word to the aligned state with the highest posterior, ignoring null
        /// columns, so a word gets a link even when its null mass is larger.
        /// </summary>
        public WordAlignedPair MPMAlignment(List<int> liObsrv, List<int> liState,
            Matrix<double> mPosterior)
        {
            var ap = new WordAlignedPair(VocabUtils.Untokenize(liObsrv, m_vocabObs),
                VocabUtils.Untokenize(liState, m_vocabSta));
            // Align each observed word to the most likely state
            for (int j = 0; j < liObsrv.Count; j++)
            {
                int iBestState = -1;
                double value = Double.NegativeInfinity;
                for (int i = 0; i < liState.Count; ++i)
                {
                    if (mPosterior[j, i] > value)
                    {
                        value = mPosterior[j, i];
                        iBestState = i;
                    }
                }
                ap.AddAssoc(new WordAlignedPair.Association(
                    WordAlignedPair.AssociationType.Bidi, j, iBestState));
            }
            return ap;
        }

        /// <summary>
        /// Adds a link for every aligned state whose posterior exceeds m_dPosteriorThreshold; a
        /// word can get none or several.
        /// </summary>
        public WordAlignedPair PosteriorThresholdAlignment(List<int> liObsrv, List<int> liState,
            Matrix<double> mPosterior)
        {
            var ap = new WordAlignedPair(VocabUtils.Untokenize(liObsrv, m_vocabObs),
                VocabUtils.Untokenize(liState, m_vocabSta));
            // Align each observed word to every state above the posterior threshold
            for (int j = 0; j < liObsrv.Count; j++)
            {
                for (int k = 0; k < liState.Count; k++)
                {
                    if (mPosterior[j, k] > m_dPosteriorThreshold)
                    {
                        ap.AddAssoc(new WordAlignedPair.Association(
                            WordAlignedPair.AssociationType.Bidi, j, k));
                    }
                }
            }
            return ap;
        }

        /// <summary>
        /// Adds counts from a posterior matrix alone: a move into aligned position j at step i is
        /// counted as posterior[i, j] times the previous position's posterior for k plus its null
        /// twin. Counts go into the aligner's own tables.
        /// </summary>
        public void AddFracCountsFromPosteriorMatrix(/*in*/ List<int> liObsrv, /*in*/ List<int> liState,
            /*in*/ Matrix<double> mPosterior)
        {
            // 0. Set up temp variables
            int iObsC = liObsrv.Count;
            int iStaC = liState.Count;

            // 1. Soft counts for t-table and initial arcs (time step 0)
            {
                int j = 0;
                // i % iStaC counts null state I+k as position k for the start table, while the
                // t-table gets the null token for it.
                for (int i = 0; i < iStaC * 2; ++i)
                {
                    // Increment the counts of (fj, ei)
                    m_idmInit.AddToFractionalCount(j, i % iStaC,
                        (float)mPosterior[j, i]);
                    m_imos.AddToC(liObsrv[j], i < iStaC ? liState[i] : m_iNullToken,
                        (float)mPosterior[j, i]);
                }
            }

            // 2. Soft counts for jump table (time steps [1 ... I-1])
            var rgdTemp = new float[iStaC];
            for (int i = 1; i < iObsC; ++i)
            {
                for (int j = 0; j < (iStaC * 2); ++j)
                {
                    float dFracCount = (float)mPosterior[i, j];
                    // Only moves into aligned states feed the jump table; null steps are fixed by
                    // m_dNullProb.
                    if (dFracCount > 0 && j < iStaC)
                    {
                        // 2a. Compute the total incoming mass from the previous time step
                        for (int k = 0; k < iStaC; ++k)
                        {
                            rgdTemp[k] = dFracCount * (float)(mPosterior[i - 1, k] + mPosterior[i - 1, k + iStaC]);
                        }
                        // 2b. Add it to the distortion model counts
                        m_idm.BatchAddToFractionalCounts(rgdTemp, j, iStaC);
                    }
                    // 3. Soft counts for t-table
                    m_imos.AddToC(liObsrv[i], j < iStaC ? liState[j] : m_iNullToken,
                        dFracCount);
                }
            }

            // 4. Soft counts for final arcs (I+1)
            {
                // End counts use source row I-1, the same row ComputeLocalMarkovMatrices reads.
                int j = iObsC - 1;
                for (int i = 0; i < iStaC * 2; ++i)
                {
                    // Increment the counts of (fj+1, ei)
                    m_idmFinal.AddToFractionalCount(iStaC - 1, i % iStaC, (float)mPosterior[j, i]);
                }
            }
        }

        // Use a path to compute initial counts
        public void AddFracCountsFromStateSequence(List<int> liObsrv,
            List<int> liState, List<int> liStateSequence,
            // This is the amount of count to add...
            double dFrac)
        {
            // Adds dFrac counts along one path. For I = 3 and path [1, 4, 2] (state 4 is null
            // remembering position 1): a start count at 1; t-table counts for observed word 0 with
            // state word 1, word 1 with null and word 2 with state word 2; jumps 1→1 and 1→2; an
            // end count at 2; fertility counts 0, 1 and 1 for the three state words. Counts go
            // into the aligner's own tables.
            int iStaC = liState.Count;
            float dF = (float)dFrac;

            // Build the fertility counts
            var rgiFert = new List<int>(iStaC);
            for (int i = 0; i < iStaC; ++i)
            {
                rgiFert.Add(0);
            }

            // 1. Soft counts for t-table and initial arcs (time step 0)
            {
                int j = 0;
                // Assume that state sequence has been derived by previous
                // step's alignments
                int iState = liStateSequence[j];
                // Increment the counts of (fj, ei)
                m_idmInit.AddToFractionalCount(j, iState % iStaC, dF);
                m_imos.AddToC(liObsrv[j],
                    iState < iStaC ? liState[iState] : m_iNullToken,
                    dF);
                // Build fertilities
                if (iState < iStaC)
                {
                    rgiFert[iState]++;
                }
            }

            // 2. Soft counts for jump table (time steps [1 ... I-1])
            // assume jump probabilities don't perform fractional alignments
            int iPrevState = liStateSequence[0];
            for (int i = 1; i < liStateSequence.Count; ++i)
            {
                int iCurState = liStateSequence[i];
                // On paths the jump matrix allows, a move into a null state lands on the null twin
                // of the previous position, so it is counted as that position's self-jump.
                m_idm.AddToFractionalCount(iPrevState % iStaC, iCurState % iStaC,
                    dF);
                m_imos.AddToC(liObsrv[i],
                    iCurState < iStaC ? liState[iCurState] : m_iNullToken,
                    dF);
                if (iCurState < iStaC)
                {
                    rgiFert[iCurState]++;
                }
                iPrevState = iCurState;
            }

            // 4. Soft counts for final arcs (I+1)
            m_idmFinal.AddToFractionalCount(iStaC - 1, iPrevState % iStaC,
                    dF);

            // 5. Add fertility counts
            if (UseFertilityModel)
            {
                // Every state word gets a fertility count, including fertility 0 when nothing
                // aligned to it.
                for (int i = 0; i < iStaC; ++i)
                {
                    m_fm.AddToFractionalCount(liState[i], rgiFert[i], dF);
                }
            }
        }

        /// <summary>
        /// Adds exact expected counts from a scaled forward-backward pass. The t-table gets each
        /// aligned posterior and, per observed word, the summed posterior of all null states under
        /// the null token; start and end tables get each position's posterior plus its null twin's;
        /// the jump table gets expected transition counts. Jump counts go to the dm arguments,
        /// t-table counts to the shared store.
        /// </summary>
        public void AddFracCountsExact(List<int> liObsrv, List<int> liState,
            Matrix<double> mAlpha, Matrix<double> mBeta, Matrix<double> mPosterior,
            Matrix<double> mT, Matrix<double> mInitJump, Matrix<double> mJump,
            Matrix<double> mFinalJump, SimpleDistortionModel dmInit,
            SimpleDistortionModel dmSteady, SimpleDistortionModel dmFinal,
            double dLogprob)
        {
            // 0. Set up temp variables
            int iObsC = liObsrv.Count;
            int iStaC = liState.Count;

            // 1. Soft counts for t-table
            for (int i = 0; i < iObsC; ++i)
            {
                for (int j = 0; j < iStaC; ++j)
                {
                    m_imos.AddToC(liObsrv[i], liState[j], (float)mPosterior[i, j]);
                }
                double totalMass = 0;
                for (int j = iStaC; j < iStaC * 2; ++j)
                {
                    totalMass += mPosterior[i, j];
                }
                m_imos.AddToC(liObsrv[i], m_iNullToken, (float)totalMass);
            }

            // 2. Soft counts for initial arcs (time step 0)
            {
                int j = 0;
                for (int i = 0; i < iStaC; ++i)
                {
                    // Increment the counts of (fj, ei)
                    dmInit.AddToFractionalCount(j, i, (float)(mPosterior[j, i] + mPosterior[j, i+iStaC]));
                }
            }

            // 3. Soft counts for jump table (time steps [1 ... I-1])
            for (int i = 1; i < iObsC; ++i)
            {
                // mAlpha and mBeta are stored scaled, with cumulative log scales in column 2I; the
                // forward scale up to i-1 plus the backward scale from i, minus the log
                // probability, restores the true ratio for this step's transitions.
                double dLogpNormT = mAlpha[i - 1, iStaC*2] + mBeta[i, iStaC*2] - dLogprob;
                double dProbNormT = Math.Exp(dLogpNormT);
                for (int j = 0; j < iStaC; ++j)
                {
                    // The expected count of moving from k to aligned j is alpha[i-1, k] · jump[k,
                    // j] · T[i, j] · beta[i, j] / P; every factor but the first two is independent
                    // of k and is computed once per j.
                    double dBetaST = mT[i, j] * mBeta[i, j] * dProbNormT;
                    // Add *up to* the state size, not beyond
                    for (int k = 0; k < iStaC*2; ++k)
                    {
                        double f = mAlpha[i - 1, k] * mJump[k, j] * dBetaST;
                        // k % iStaC folds a null source into the position it remembers; moves into
                        // null states are not counted.
                        dmSteady.AddToFractionalCount(k % iStaC, j, (float)f);
                    }
                }
            }

            // 4. Soft counts for final arcs (I+1)
            {
                int j = iObsC - 1;
                for (int i = 0; i < iStaC; ++i)
                {
                    // Increment the counts of (fj+1, ei)
                    var tot = mPosterior[j, i] + mPosterior[j, i + iStaC];
                    dmFinal.AddToFractionalCount(iStaC - 1,i, (float)tot);
                }
            }
        }

        /// <summary>
        /// Returns the pair's log probability and its posterior matrix (J rows, 2I columns),
        /// building fresh matrices with the given smoothing.
        /// </summary>
        public double LogprobPosterior(List<int> liObsrv, List<int> liState, double dSmoothingValue,
            out Matrix<double> mPosterior)
        {
            Matrix<double> mAlpha;
            Matrix<double> mBeta;
            Matrix<double> mT, mInitJump, mJump, mFinalJump;
            this.ComputeLocalMarkovMatrices(liObsrv, liState, dSmoothingValue,
                out mT, out mInitJump, out mJump, out mFinalJump);
            return ComputeForwardBackwardPosterior(liObsrv, liState, out mAlpha, out mBeta,
                out mPosterior,  mT, mInitJump, mJump, mFinalJump);
        }

        // Dense version.
        public void ComputeLocalMarkovMatrices(List<int> liObsrv, List<int> liState, double dSmoothingValue,
            out Matrix<double> mT, out Matrix<double> mInitJump, out Matrix<double> mJump, out Matrix<double> mFinalJump)
        {
            // 0. Catch the Null:
            int iObsC = liObsrv.Count;
            int iStaC = liState.Count;
            double dNullProb = m_dNullProb;
            // -1 selects a null probability that depends on the sentence length, for example 0.2
            // for I = 4.
            if (m_dNullProb == -1)
            {
                dNullProb = 1.0 / (iStaC + 1.0);
            }
            double dNoNullProb = 1.0 - dNullProb;
            double dOneMinusSmoothingValue = 1.0 - dSmoothingValue;

            // A. Compute probabilities of arcs to final layer
            mT = new Matrix<double>(iObsC, iStaC + 1);
            List<double> weights = null;
            if (Kappa > 0.0 && StateWeights != null)
            {
                weights = new List<double>();
                foreach (var s in liState)
                {
                    var weight = StateWeights(s);
                    weights.Add(weight / (weight + Kappa));
                }
            }
            for (int i = 0; i < iObsC; ++i)
            {
                // The null column is filled first and starts dSum; every score is scaled by 1 -
                // dSmoothingValue.
                double dSum = mT[i, iStaC] = dOneMinusSmoothingValue *
                    m_iwtm.Prob(liObsrv[i], m_iNullToken);
                for (int j = 0; j < iStaC; ++j)
                {
                    var full = dOneMinusSmoothingValue *
                    m_iwtm.Prob(liObsrv[i], liState[j]);
                    if (Kappa != 0.0 && StateWeights != null && BackoffWordModel != null)
                    {
                        var weight = weights[j];
                        full = weight * full
                            + (1 - weight) * BackoffWordModel.Prob(liObsrv[i], liState[j]);
                    }
                    dSum += mT[i, j] = full;
                }
                // If an observed word has no translation mass at all, every column including null
                // gets dSmoothingValue so the passes still find a path; with smoothing 0 the row
                // stays zero.
                if (dSum == 0.0)
                {
                    mT[i, iStaC] = dSmoothingValue;
                    for (int j = 0; j < iStaC; ++j)
                    {
                        dSum += mT[i, j] = dSmoothingValue;
                    }
                }
            }

            // B. Compute probabilities of arcs from initial layer
            mInitJump = new Matrix<double>(1, iStaC * 2);
            double dTotalMass = 0.0;
            // Start scores use source row 0 of m_idmInit; each position's start probability is
            // split into its aligned state with 1 - p0 and its null twin with p0.
            double dInitDenom = m_idmInit.JumpDenominator(0, iStaC);
            for (int i = 0; i < iStaC; ++i)
            {
                double dTemp = m_idmInit.JumpNumerator(0, i, iStaC);
                double dCur = dTemp / dInitDenom;
                dTotalMass += mInitJump[0, i] = dCur * dNoNullProb;
                dTotalMass += mInitJump[0, i + iStaC] = dCur * dNullProb;
            }

            // C. Compute probabilities of arcs from mid layer
            mJump = new Matrix<double>(iStaC * 2, iStaC * 2);
            // Rows k and I+k are identical, so a null state behaves like the position it
            // remembers. Aligned targets get 1 - p0 times the jump probability; the only null
            // target is I+k with p0, so null steps never move the remembered position. For I = 2
            // and p0 = 0.3, row 0 is [0.7·P(0|0), 0.7·P(1|0), 0.3, 0].
            for (int k = 0; k < iStaC; ++k)
            {
                dTotalMass = 0.0;
                double dJumpDenom = m_idm.JumpDenominator(k, iStaC);
                for (int i = 0; i < iStaC; ++i) // unaligned of prev = aligned at cur
                {
                    double dTemp = m_idm.JumpNumerator(k, i, iStaC);
                    double dCur = dNoNullProb * dTemp / dJumpDenom;
                    dTotalMass += mJump[k, i] = dCur;
                    mJump[k + iStaC, i] = mJump[k, i];
                    if (k == i)
                    {
                        dTotalMass += mJump[k, iStaC + i] = dNullProb;
                        mJump[k + iStaC, iStaC + i] = dNullProb;
                    }
                    else
                    {
                        mJump[k, iStaC + i] = 0.0;
                        mJump[k + iStaC, iStaC + i] = 0.0;
                    }
                }
            }

            // D. Compute probabilities of arcs from mid layer to the final state
            mFinalJump = new Matrix<double>(1, iStaC * 2);
            dTotalMass = 0.0;
            // End scores use source row I-1 of m_idmFinal and are halved between each position's
            // aligned state and null twin, so a position with end probability 0.4 gives 0.2 to
            // each.
            double dFinalDenom = m_idmFinal.JumpDenominator(iStaC - 1, iStaC);
            for (int i = 0; i < iStaC; ++i) // not precondition
            {
                double dTemp = m_idmFinal.JumpNumerator(iStaC - 1, i, iStaC);
                double dCur = dTemp / dFinalDenom / 2.0;
                dTotalMass += mFinalJump[0, i] = dCur;
                dTotalMass += mFinalJump[0, i + iStaC] = dCur;
            }
        }

        // Welcome to the easiest alignment algorithm ever
        public double AlignStats(List<int> liObsrv, List<int> liState, double dSmoothingValue,
            out Matrix<double> mAlpha, out Matrix<double> mBeta, out Matrix<double> mPosterior,
            out Matrix<double> mT, out Matrix<double> mInitJump, out Matrix<double> mJump, out Matrix<double> mFinalJump)
        {
            // Instantiate shared model state.
            ComputeLocalMarkovMatrices(liObsrv, liState, dSmoothingValue,
                out mT, out mInitJump, out mJump, out mFinalJump);
            // Returns the log probability of the forward-backward pass, while the out matrices
            // carry everything AddFracCountsExact needs.
            return ComputeForwardBackwardPosterior(liObsrv, liState, out mAlpha, out mBeta,
                out mPosterior, mT, mInitJump, mJump, mFinalJump);
        }

        /// <summary>
        /// Runs the scaled forward pass, then the backward pass, which also fills the posteriors
        /// and yields the log probability returned here.
        /// </summary>
        private double ComputeForwardBackwardPosterior(List<int> liObsrv, List<int> liState,
            out Matrix<double> mAlpha, out Matrix<double> mBeta, out Matrix<double> mPosterior,
            Matrix<double> mT, Matrix<double> mInitJump, Matrix<double> mJump, Matrix<double> mFinalJump)
        {
            int iObsC = liObsrv.Count;
            int iStaC = liState.Count;
            mAlpha = ComputeForward(iObsC, iStaC, mT, mInitJump, mJump);
            double dTotalObsProb;
            ComputeBackwardAndPosterior(
                iObsC, iStaC, mT, mInitJump, mJump, mFinalJump,
                mAlpha, out mBeta, out mPosterior, out dTotalObsProb);
            return dTotalObsProb;
        }

        /// <summary>
        /// Log probability from a forward pass alone: the log of the last row's scaled alphas
        /// weighted by end scores, plus that row's cumulative log scale in column 2I; this matches
        /// the total ComputeBackwardAndPosterior derives.
        /// </summary>
        private double ComputeLogprob(int iObsC, int iStaC, Matrix<double> mAlpha, Matrix<double> mFinalJump)
        {
            int iLastMatrix = iStaC * 2;
            double dFinalSum = 0;
            int iLastOb = iObsC - 1;
            double dMinFinalJump = 1.0;
            for (int i = 0; i < iStaC; ++i)
            {
                double dCurJump = mFinalJump[0, i];
                if (dCurJump > 0 && dCurJump < dMinFinalJump)
                {
                    dMinFinalJump = dCurJump;
                }
                dFinalSum += mAlpha[iLastOb, i] * dCurJump;
                dFinalSum += mAlpha[iLastOb, i + iStaC] * dCurJump;
            }
            double dTotalObsProb = Math.Log(dFinalSum) + mAlpha[iObsC - 1, iLastMatrix];
            return dTotalObsProb;
        }

        /// <summary>
        /// Scaled backward pass that fills posteriors as it goes. mBeta[j, i] holds the scaled
        /// probability of everything after position j given state i, excluding position j's own
        /// translation score, and column 2I holds the cumulative log scale from j to the end.
        /// rgBetaProd carries the next row's beta times its translation score, so each cell needs a
        /// single sum.
        /// </summary>
        private void ComputeBackwardAndPosterior(int iObsC, int iStaC,
            Matrix<double> mT, Matrix<double> mInitJump, Matrix<double> mJump, Matrix<double> mFinalJump,
            /*in*/ Matrix<double> mAlpha, out Matrix<double> mBeta, out Matrix<double> mPosterior,
            out double fTotalObsProb)
        {
            // 0. Instantiate matrices and constant refs
            mBeta = new Matrix<double>(iObsC, iStaC * 2 + 1);
            int iLastMatrix = iStaC * 2;
            fTotalObsProb = 0;
            // B_i(i')
            double[] rgBetaProd = new double[iStaC * 2];
            mPosterior = new Matrix<double>(iObsC, iStaC * 2);
            int iLastOb = iObsC - 1;

            // 1. Initialize the final row of the backward matrix
            double dBetaNormC = 1.0;
            // The last row starts from the end scores, and the total probability is taken from it
            // before any scaling, adding the forward scale back in.
            for (int i = 0; i < iStaC; ++i)
            {
                double dFinalJump = mFinalJump[0, i];
                mBeta[iLastOb, i] = dFinalJump;
                mBeta[iLastOb, iStaC + i] = dFinalJump;
                if (dFinalJump > 0 && dFinalJump < dBetaNormC)
                {
                    dBetaNormC = dFinalJump;
                }
                fTotalObsProb += mAlpha[iLastOb, i] * mBeta[iLastOb, i];
                fTotalObsProb += mAlpha[iLastOb, i + iStaC] * mBeta[iLastOb, i + iStaC];
            }
            fTotalObsProb = Math.Log(fTotalObsProb) + mAlpha[iObsC - 1, iLastMatrix];

            // 2. Initialize the posterior matrix, and precompute backward products for the next iteration
            double dPostC = 0.0;
            // Last-row posteriors divide alpha·beta by P; since alpha is stored divided by exp(its
            // scale), dividing by exp(logP - scale) gives the same ratio. This has to run before
            // the row is rescaled below.
            for (int i = 0; i < iStaC; ++i)
            {
                dPostC += mPosterior[iLastOb, i] = mAlpha[iLastOb, i] * mBeta[iLastOb, i] /
                    Math.Exp(fTotalObsProb - mAlpha[iLastOb, iLastMatrix]);

                dPostC += mPosterior[iLastOb, iStaC + i] = mAlpha[iLastOb, iStaC + i] * mBeta[iLastOb, iStaC + i] /
                    Math.Exp(fTotalObsProb - mAlpha[iLastOb, iLastMatrix]);

                // Each row is divided by its smallest positive entry, capped at 1, so rows are
                // only scaled up: {0.02, 0.5, 0} becomes {1, 25, 0} with log scale ln 0.02.
                rgBetaProd[i] = mBeta[iLastOb, i] = mBeta[iLastOb, i] / dBetaNormC;

                rgBetaProd[iStaC + i] = mBeta[iLastOb, iStaC + i] = mBeta[iLastOb, iStaC + i] / dBetaNormC;
                rgBetaProd[i] *= mT[iLastOb, i];
                rgBetaProd[iStaC + i] *= mT[iLastOb, iStaC];
            }
            mBeta[iLastOb, iLastMatrix] = Math.Log(dBetaNormC);

            // 3. Compute the remainder of the backward matrix and the posterior matrix
            for (int j = iObsC - 2; j >= 0; j--)
            {
                // A. Backward matrix
                double dBetaRowNormC = 1.0;
                for (int i = 0; i < (iStaC * 2); ++i)
                {
                    double dRowProd = 0.0;

                    // Compute the backward probabilities along each arc
                    for (int k = 0; k < iStaC; ++k)
                    {
                        dRowProd += mJump[i, k] * rgBetaProd[k];
                    }
                    int iRep = iStaC + (i % iStaC);
                    dRowProd += mJump[i, iRep] * rgBetaProd[iRep];

                    // dRowProd is unscaled for this row but built from row j+1's scaled betas, so
                    // the posterior below divides by exp(logP minus the forward scale at j minus
                    // the backward scale at j+1).
                    mBeta[j, i] = dRowProd;
                    if (dRowProd > 0 && dRowProd < dBetaRowNormC)
                    {
                        dBetaRowNormC = dRowProd;
                    }
                    // B. Posterior matrix
                    mPosterior[j, i] = mAlpha[j, i] * dRowProd /
                        Math.Exp(fTotalObsProb - mAlpha[j, iLastMatrix] - mBeta[j + 1, iLastMatrix]);
                }

                for (int i = 0; i < (iStaC * 2); ++i)
                {
                    // Each entry is rescaled and, multiplied by this row's translation score,
                    // becomes the product used for row j-1.
                    rgBetaProd[i] = mBeta[j, i] = mBeta[j, i] / dBetaRowNormC;
                    rgBetaProd[i] *= mT[j, Math.Min(iStaC, i)];
                }

                // Divide this factor out to avoid summing it later
                mBeta[j, iLastMatrix] = Math.Log(dBetaRowNormC) + mBeta[j + 1, iLastMatrix];
            } // for iObsC-2 ... 0
        } // ::ComputeBackwardAndPosterior

        // Forward-only computation for fast logprob calculation.
        private Matrix<double> ComputeForward(int iObsC, int iStaC,
            /*in*/ Matrix<double> mT,
            /*in*/ Matrix<double> mInitJump, /*in*/ Matrix<double> mJump)
        {
            // Scaled forward pass: mAlpha[j, i] is the probability of observed words 0..j ending
            // in state i, divided by the product of all row scales up to j, whose log is kept in
            // column 2I. Each row's scale is its smallest positive entry, capped at 1.
            int iLastMatrix = iStaC * 2;
            Matrix<double> mAlpha = new Matrix<double>(iObsC, iStaC * 2 + 1);
            double[] rgAlpha = new double[iStaC * 2];
            // 1. Compute alpha initial state,
            double dNormConst = 1.0;
            for (int i = 0; i < iStaC; ++i)
            {
                double dCur = mInitJump[0, i] * mT[0, i];
                mAlpha[0, i] = dCur;
                if (dCur > 0 && dCur < dNormConst)
                {
                    dNormConst = dCur;
                }
                dCur = mInitJump[0, i + iStaC] * mT[0, iStaC];
                mAlpha[0, i + iStaC] = dCur;
                if (dCur > 0 && dCur < dNormConst)
                {
                    dNormConst = dCur;
                }
            }
            mAlpha[0, iStaC * 2] = Math.Log(dNormConst);
            for (int i = 0; i < (iStaC * 2); ++i)
            {
                rgAlpha[i] = mAlpha[0, i] = mAlpha[0, i] / dNormConst;
            }

            // 2. Iterate through the lattice
            for (int j = 1; j < iObsC; j++)
            {
                // Keep track of the normalization constant for this layer
                double dLayerNormC = 1.0;
                // state in this layer
                for (int i = 0; i < iStaC; ++i)
                {
                    // Unscaled alpha value in the next position
                    double dAlpha = 0.0;
                    // from something that is precondition
                    for (int k = 0; k < iStaC * 2; ++k)
                    {
                        // Zero predecessors are skipped, since they add nothing.
                        double dCurance = rgAlpha[k];
                        if (dCurance != 0.0)
                        {
                            dAlpha += dCurance * mJump[k, i];
                        }
                    }
                    // Multiply in the T-Table info
                    dAlpha *= mT[j, i];
                    // Rescale each cell in the layer when it is finished
                    mAlpha[j, i] = dAlpha;
                    if (dAlpha > 0 && dAlpha < dLayerNormC)
                    {
                        dLayerNormC = dAlpha;
                    }
                }
                // Handle Nulls: filled-in layer values have changed
                for (int i = iStaC; i < (iStaC * 2); ++i)
                {
                    // Null state I+k is reachable only from itself and from aligned state k, so
                    // two terms suffice.
                    double dBorder = 0.0;
                    dBorder += rgAlpha[i] * mJump[i, i];
                    dBorder += rgAlpha[i - iStaC] * mJump[i - iStaC, i];
                    dBorder *= mT[j, iStaC];
                    mAlpha[j, i] = dBorder;
                    if (dBorder > 0 && dBorder < dLayerNormC)
                    {
                        dLayerNormC = dBorder;
                    }
                }
                // Scale alphas
                // Make adjustments: ln(A) => ln(A) + ln(dBorderNormC)
                // || ln(x * C) = ln(x) + ln(C) -- true when adding
                mAlpha[j, iLastMatrix] = Math.Log(dLayerNormC) + mAlpha[j - 1, iLastMatrix];
                // Save away results
                for (int k = 0; k < (iStaC * 2); ++k)
                {
                    rgAlpha[k] = mAlpha[j, k] = mAlpha[j, k] / dLayerNormC;
                }
            }

            return mAlpha;
        }

        // See: OpenFST docs, "Vocabularies", "Left-to-Right Transducers", and
        // lattice generation examples
        public Lattice ComputeLattice(int iObsC, int iStaC,
            Matrix<double> mT, Matrix<double> mInitJump, Matrix<double> mJump, Matrix<double> mFinalJump,
            double density)
        {
            // Prunes the HMM into an arc lattice: converts the matrices to log scores in place, so
            // callers must not reuse them, computes best-path scores forward and backward, keeps
            // about density arcs per observed word by best-path score, then renormalizes with
            // PerState. Arcs are emitted in order of observed position, which the Expectations
            // renormalization relies on.
            var lat = new Lattice();
            lat.VisibleWordCount = iObsC;
            lat.HiddenWordCount = iStaC;

            // Convert to logspace
            LogDomain(mT);
            LogDomain(mInitJump);
            LogDomain(mJump);
            LogDomain(mFinalJump);

            // Compute forward and backward matrix
            var forwardLogDomain = ComputeForwardViterbi(iObsC, iStaC, mT,
                mInitJump, mJump);
            var backwardLogDomain = ComputeBackwardViterbi(iObsC, iStaC, mT,
                mJump, mFinalJump, forwardLogDomain, out lat.BestScore);

            // Compute the cut-off based on the density
            var queue = new FixedSizePrioQueue<double>((int)(iObsC * density));
            // The queue keeps the (int)(J·density) best arc scores, 25 for J = 10 and density 2.5;
            // the enumeration below mirrors the arc generation further down so both see the same
            // scores.
            if (iObsC == 1)
            {
                int i = 0;
                for (int j = 0; j < iStaC; ++j)
                {
                    queue.Enqueue(mInitJump[0, j] + mT[i, j] + mFinalJump[0, j]);
                    queue.Enqueue(mInitJump[0, j + iStaC] + mT[i, iStaC] + mFinalJump[0, j + iStaC]);
                }
            }
            else // iObsC > 1
            {
                int i = 0;
                for (int j = 0; j < iStaC; ++j)
                {
                    queue.Enqueue(mInitJump[0, j] + mT[i, j] + backwardLogDomain[i, j]);
                    queue.Enqueue(mInitJump[0, j + iStaC] + mT[i, iStaC] + backwardLogDomain[i, j + iStaC]);
                }
                for (i = 1; i < iObsC - 1; ++i)
                {
                    for (int j = 0; j < iStaC * 2; ++j)
                    {
                        for (int k = 0; k < iStaC; ++k)
                        {
                            queue.Enqueue(forwardLogDomain[i - 1, j] + mJump[j, k]
                                + mT[i, k] + backwardLogDomain[i, k]);
                        }
                        // Only the null twin of the previous state's position is reachable as a
                        // null target.
                        int k2 = j % iStaC + iStaC;
                        queue.Enqueue(forwardLogDomain[i - 1, j] + mJump[j, k2]
                            + mT[i, iStaC] + backwardLogDomain[i, k2]);
                    }
                }
                i = iObsC - 1;
                for (int j = 0; j < iStaC * 2; ++j)
                {
                    for (int k = 0; k < iStaC; ++k)
                    {
                        queue.Enqueue(forwardLogDomain[i - 1, j] + mJump[j, k]
                            + mT[i, k] + mFinalJump[0, k]);
                    }
                    int k2 = j % iStaC + iStaC;
                    queue.Enqueue(forwardLogDomain[i - 1, j] + mJump[j, k2]
                        + mT[i, iStaC] + mFinalJump[0, k2]);
                }
            }
            if (queue.Count == 0)
            {
                throw new Exception("Queue is empty!");
            }
            if (!queue.PeekAtBest().IsFinite())
            {
                throw new Exception("best path is not finite!");
            }
            
            // This threshold discards paths with low path marginal scores.
            double threshold = queue.PeekAtWorst() - 1e-5;
            // The threshold just set keeps arcs within 1e-5 of the weakest kept score, so ties at
            // the cut-off all pass. If that weakest score is not finite, the threshold moves to
            // just below the lowest finite kept score, found by popping from the best end until a
            // non-finite value appears.
            if (!threshold.IsFinite())
            {
                threshold = queue.PeekAtBest() - 1e-5;
                while (queue.Count > 0)
                {
                    var nextbest = queue.PopBest();
                    if (!nextbest.IsFinite())
                    {
                        break;
                    }
                    threshold = nextbest - 1e-5;
                }
            }

            // Generate the lattice
            var arcs = new List<Arc>();
            if (iObsC == 1)
            {
                int i = 0;
                for (int j = 0; j < iStaC; ++j)
                {
                    double score = mInitJump[0, j] + mT[i, j] + mFinalJump[0, j];
                    if (score >= threshold)
                    {
                        arcs.Add(new Arc()
                        {
                            Obsrv = i,
                            StatePrev = -1,
                            StateCur = j,
                            OrigScore = score,
                            OrigViterbiScore = score
                        });
                    }
                    score = mInitJump[0, j + iStaC] + mT[i, iStaC] + mFinalJump[0, j + iStaC];
                    if (score >= threshold)
                    {
                        arcs.Add(new Arc()
                        {
                            Obsrv = i,
                            StatePrev = -1,
                            StateCur = j + iStaC,
                            OrigScore = score,
                            OrigViterbiScore = score,
                        });
                    }
                }
            }
            else // iObsC > 1
            {
                // Arcs on the first position leave the start (StatePrev -1); their OrigScore
                // leaves out the backward score, which only counts toward pruning.
                int i = 0;
                for (int j = 0; j < iStaC; ++j) // unaligned at prev: no Null
                {
                    double score = mInitJump[0, j] + mT[i, j] + backwardLogDomain[i, j];
                    if (score >= threshold)
                    {
                        arcs.Add(new Arc
                        {
                            Obsrv = i,
                            StatePrev = -1,
                            StateCur = j,
                            // Note the violation of symmetry. I parametrize it as P(j | null); this is an
                            // oddity of how I look at these problems that I don't want to rewrite.
                            OrigScore = mInitJump[0, j] + mT[i, j],
                            OrigViterbiScore = score
                        });
                    }
                    score = mInitJump[0, j + iStaC] + mT[i, iStaC] + backwardLogDomain[i, j + iStaC];
                    if (score >= threshold)
                    {
                        arcs.Add(new Arc
                        {
                            Obsrv = i,
                            StatePrev = -1,
                            StateCur = iStaC + j,
                            OrigScore = mInitJump[0, iStaC + j] + mT[i, iStaC],
                            OrigViterbiScore = score
                        });
                    }
                }
                for (i = 1; i < iObsC - 1; ++i)
                {
                    for (int j = 0; j < iStaC * 2; ++j) // prev position
                    {
                        for (int k = 0; k < iStaC; ++k) // cur position, no NULL
                        {
                            double score = forwardLogDomain[i - 1, j] + mJump[j, k] + mT[i, k] + backwardLogDomain[i, k];
                            if (score >= threshold)
                            {
                                arcs.Add(new Arc
                                {
                                    Obsrv = i,
                                    StatePrev = j,
                                    StateCur = k,
                                    OrigScore = mJump[j, k] + mT[i, k],
                                    OrigViterbiScore = score
                                });
                            }
                        }
                        int k2 = j % iStaC + iStaC;
                        {
                            double score = forwardLogDomain[i - 1, j] + mJump[j, k2] + mT[i, iStaC] + backwardLogDomain[i, k2];
                            if (score >= threshold)
                            {
                                arcs.Add(new Arc
                                {
                                    Obsrv = i,
                                    StatePrev = j,
                                    StateCur = k2,
                                    OrigScore = mJump[j, k2] + mT[i, iStaC],
                                    OrigViterbiScore = score
                                });
                            }
                        }
                    }
                }
                // Arcs on the last position fold the end score into OrigScore and leave
                // OrigViterbiScore unset.
                i = iObsC - 1;
                for (int j = 0; j < iStaC * 2; ++j) // prev position
                {
                    for (int k = 0; k < iStaC; ++k) // cur position, no NULL
                    {
                        double score = forwardLogDomain[i - 1, j] + mJump[j, k] + mT[i, k] + mFinalJump[0, k];
                        if (score >= threshold)
                        {
                            arcs.Add(new Arc()
                            {
                                Obsrv = i,
                                StatePrev = j,
                                StateCur = k,
                                // Note the violation of symmetry. I parametrize it as P(0 | j); this is an
                                // oddity of how I look at these problems that I don't want to rewrite.
                                OrigScore = mJump[j, k] + mT[i, k] + mFinalJump[0, k]
                            });
                        }
                    }
                    int k2 = j % iStaC + iStaC;
                    {
                        double score = forwardLogDomain[i - 1, j] + mJump[j, k2] + mT[i, iStaC] + mFinalJump[0, k2];
                        if (score >= threshold)
                        {
                            arcs.Add(new Arc
                            {
                                Obsrv = i,
                                StatePrev = j,
                                StateCur = k2,
                                OrigScore = mJump[j, k2] + mT[i, iStaC] + mFinalJump[0, k2]
                            });
                        }
                    }
                }
            }
            lat.Arcs = arcs;
            lat.DesiredDensity = density;
            lat.DesiredArcCount = (int)(density * iObsC);
            // Arcs get FromState, ToState and per-state renormalized scores before the lattice is
            // returned.
            this.RenormalizeLattice(lat, RenormalizationAlgorithm.PerState);
            return lat;
        }

        /// <summary>
        /// Ways RenormalizeLattice can turn OrigScore into RenormalizedScore; ComputeLattice uses
        /// PerState.
        /// </summary>
        public enum RenormalizationAlgorithm
        {
            None,
            PerState,
            DividePartitionEqually,
            Expectations,
        }

        /// <summary>
        /// Numbers lattice states by (position, HMM state) pairs: an arc leaves (Obsrv-1,
        /// StatePrev) and enters (Obsrv, StateCur). The start pair (-1, -1) is numbered first, and
        /// first-position arcs, whose StatePrev is -1, leave from it. States entered at the last
        /// position are the final states.
        /// </summary>
        private void RenormalizeLattice(Lattice l, RenormalizationAlgorithm alg)
        {
            var atomizer = new Index<Pair<int, int>>();
            // Make the start state special
            int startState = atomizer[new Pair<int, int>(-1, -1)];
            l.StartState = startState;
            // 1. Annotate transitions with their state IDs, as well as
            // the end state IDs.
            var finalStates = new Dictionary<int, bool>();
            foreach (var arc in l.Arcs)
            {
                arc.FromState = atomizer[new Pair<int, int>(arc.Obsrv - 1, arc.StatePrev)];
                arc.ToState = atomizer[new Pair<int, int>(arc.Obsrv, arc.StateCur)];
                if (arc.Obsrv == l.VisibleWordCount - 1)
                {
                    finalStates[arc.ToState] = true;
                }
            }
            l.FinalStates = new List<int>(finalStates.Keys).ToArray();

            // 2. Make the arcs conditional upon their states.
            l.StateCount = atomizer.Count;
            switch (alg)
            {
                case RenormalizationAlgorithm.None:
                    foreach (var arc in l.Arcs)
                    {
                        arc.RenormalizedScore = arc.OrigScore;
                    }
                    break;

                case RenormalizationAlgorithm.PerState:
                    // PerState: the outgoing scores of each source state are combined with
                    // MathExt.SoftMax, starting from negative infinity, and that total is
                    // subtracted from each of those arcs; non-finite scores throw.
                    var adjust = new double[l.StateCount];
                    MyMath.Fill(adjust, double.NegativeInfinity);
                    foreach (var arc in l.Arcs)
                    {
                        if (!arc.OrigScore.IsFinite())
                        {
                            throw new Exception("OrigScore score is not finite!");
                        }
                        adjust[arc.FromState] = MathExt.SoftMax(adjust[arc.FromState], arc.OrigScore);
                    }
                    foreach (var arc in l.Arcs)
                    {
                        if (!adjust[arc.FromState].IsFinite())
                        {
                            throw new Exception("State score is not finite!");
                        }
                        arc.RenormalizedScore = arc.OrigScore - adjust[arc.FromState];
                        if (!arc.RenormalizedScore.IsFinite())
                        {
                            throw new Exception("RenormalizedScore score is not finite!");
                        }
                    }
                    break;

                case RenormalizationAlgorithm.Expectations:
                {
                    // Expectations: one pass over arcs in list order fills forward scores and one
                    // in reverse order fills backward scores, which works because ComputeLattice
                    // emits arcs position by position. Each arc becomes forward + OrigScore +
                    // backward minus the start state's backward total.
                    var forward = new double[l.StateCount];
                    var backward = new double[l.StateCount];
                    MyMath.Fill(forward, double.NegativeInfinity);
                    MyMath.Fill(backward, double.NegativeInfinity);
                    forward[startState] = 0;
                    foreach (var state in l.FinalStates)
                    {
                        backward[state] = 0;
                    }
                    for (int i = 0; i < l.Arcs.Count; ++i)
                    {
                        var arc = l.Arcs[i];
                        forward[arc.ToState] = MathExt.SoftMax(forward[arc.ToState], forward[arc.FromState] + arc.OrigScore);
                    }
                    for (int i = l.Arcs.Count - 1; i >= 0; --i)
                    {
                        var arc = l.Arcs[i];
                        backward[arc.FromState] = MathExt.SoftMax(backward[arc.FromState], backward[arc.ToState] + arc.OrigScore);
                    }
                    var grandTotal = backward[startState];
                    foreach (var arc in l.Arcs)
                    {
                        arc.RenormalizedScore = forward[arc.FromState] + arc.OrigScore + backward[arc.ToState] - grandTotal;
                    }
                    break;
                }
                case RenormalizationAlgorithm.DividePartitionEqually:
                {
                    // DividePartitionEqually: the start state's backward total is split evenly
                    // over the J positions and subtracted from every arc.
                    var backward = new double[l.StateCount];
                    MyMath.Fill(backward, double.NegativeInfinity);
                    foreach (var state in l.FinalStates)
                    {
                        backward[state] = 0;
                    }
                    for (int i = l.Arcs.Count - 1; i >= 0; --i)
                    {
                        var arc = l.Arcs[i];
                        backward[arc.FromState] = MathExt.SoftMax(backward[arc.FromState], backward[arc.ToState] + arc.OrigScore);
                    }
                    var grandTotalMax = backward[startState];
                    grandTotalMax /= l.VisibleWordCount;
                    foreach (var arc in l.Arcs)
                    {
                        arc.RenormalizedScore = arc.OrigScore - grandTotalMax;
                    }
                    break;
                }
                default:
                    throw new NotImplementedException("Unknown renormalization algorithm " + alg.ToString());
            }
        }

        /// <summary>
        /// Replaces every entry by its natural log in place; zeros become negative infinity.
        /// </summary>
        private void LogDomain(Matrix<double> mT)
        {
            for (int i = 0; i < mT.Rows; ++i)
            {
                for (int j = 0; j < mT.Cols; ++j)
                {
                    mT[i, j] = Math.Log(mT[i, j]);
                }
            }
        }

        // Mirrors ComputeForward, but uses Viterbi max
        // instead of sum.
        private Matrix<double> ComputeForwardViterbi(int iObsC, int iStaC,
            /*in*/ Matrix<double> mT,
            /*in*/ Matrix<double> mInitJump, /*in*/ Matrix<double> mJump)
        {
            // 1. Compute alpha initial state,
            Matrix<double> mAlpha = new Matrix<double>(iObsC, iStaC * 2);
            // Log-domain max-product forward pass without scaling: mAlpha[i, j] is the best score
            // of words 0..i ending in state j, with that position's translation score included.
            for (int i = 0; i < iStaC; ++i)
            {
                mAlpha[0, i] = mInitJump[0, i] + mT[0, i];
                mAlpha[0, i + iStaC] = mInitJump[0, i + iStaC]
                    + mT[0, iStaC];
            }
            for (int i = 1; i < iObsC; ++i)
            {
                for (int j = 0; j < iStaC; ++j)
                {
                    double score = Double.NegativeInfinity;
                    for (int k = 0; k < iStaC * 2; ++k)
                    {
                        score = Math.Max(score, mAlpha[i - 1, k] + mJump[k, j]);
                    }
                    score += mT[i, j];
                    mAlpha[i, j] = score;
                }
                // Null state j has only two predecessors: itself and aligned state j - I.
                for (int j = iStaC; j < iStaC * 2; ++j)
                {
                    double score = Math.Max(mAlpha[i - 1, j] + mJump[j, j],
                        mAlpha[i - 1, j - iStaC] + mJump[j - iStaC, j]);
                    score += mT[i, iStaC];
                    mAlpha[i, j] = score;
                }
            }
            return mAlpha;
        }

        /// <summary>
        /// Log-domain max-product backward pass: mBeta[j, i] is the best score of the words after j
        /// given state i at j, including their translation scores and the end score but not
        /// position j's own. fBestPath is the best full-path score from the last forward row plus
        /// end scores.
        /// </summary>
        private Matrix<double> ComputeBackwardViterbi(int iObsC, int iStaC,
            /*in*/ Matrix<double> mT,
            /*in*/ Matrix<double> mJump, /*in*/ Matrix<double> mFinalJump,
            Matrix<double> mAlpha, out double fBestPath)
        {
            Matrix<double> mBeta = new Matrix<double>(iObsC, iStaC * 2);
            fBestPath = Double.NegativeInfinity;
            int iLastOb = iObsC - 1;
            for (int i = 0; i < iStaC; ++i)
            {
                double dFinalJump = mFinalJump[0, i];
                mBeta[iLastOb, i] = dFinalJump;
                mBeta[iLastOb, iStaC + i] = dFinalJump;
                fBestPath = Math.Max(fBestPath, Math.Max(mAlpha[iLastOb, i] + dFinalJump,
                    mAlpha[iLastOb, i + iStaC] + dFinalJump));
            }
            for (int j = iObsC - 2; j >= 0; j--)
            {
                for (int i = 0; i < (iStaC * 2); ++i)
                {
                    double score = Double.NegativeInfinity;
                    for (int k = 0; k < iStaC; ++k)
                    {
                        score = Math.Max(score, mJump[i, k] + mT[j + 1, k] + mBeta[j + 1, k]);
                    }
                    // As in the forward direction, the only null successor of i is I + i % I.
                    int k2 = iStaC + (i % iStaC);
                    score = Math.Max(score, mJump[i, k2] + mT[j + 1, iStaC] + mBeta[j + 1, k2]);
                    mBeta[j, i] = score;
                }
            }
            return mBeta;
        }

        #region old stuff
        /// <summary>
        /// True for finite values at or above zero.
        /// </summary>
        public static bool IsPositive(double d)
        {
            return !double.IsNaN(d) && !double.IsInfinity(d) && d >= 0;
        }

        /// <summary>
        /// Accepts finite values within 0.01 of the interval [0, 1].
        /// </summary>
        public static bool IsValidProb(double d)
        {
            return !double.IsNaN(d) && !double.IsInfinity(d) && d >= -0.01 && d <= 1.01;
        }
        #endregion

        // PROPERTIES
        public Vocab ObsrvVocab
        {
            get { return m_vocabObs; }
        }

        public Vocab StateVocab
        {
            get { return m_vocabSta; }
        }

        /// <summary>
        /// Read by AlignAndUpdate on each call, so a change applies from the next pair on;
        /// SaveBinary stores it.
        /// </summary>
        public UpdateType UpdateType
        {
            get { return m_ut; }
            set { m_ut = value; }
        }

        /// <summary>
        /// Read by AlignHelper and AlignAndUpdate; SaveBinary stores it.
        /// </summary>
        public AlignmentType AlignmentType
        {
            get { return m_at; }
            set { m_at = value; }
        }

        /// <summary>
        /// Read only by PosteriorThresholdAlignment, which links a pair whose posterior is strictly
        /// above it in probability space; with 0.2 a word can get at most four links, since each
        /// row of posteriors sums to one. It is not stored by SaveBinary.
        /// </summary>
        public double PosteriorThreshold
        {
            get { return m_dPosteriorThreshold; }
            set { m_dPosteriorThreshold = value; }
        }

        /// <summary>
        /// Same object as TModel when the aligner comes from ComputeHMM or LoadBinary.
        /// </summary>
        public ITTableStorage TCounts
        {
            get { return m_imos; }
        }

        public IWordTranslationModel TModel
        {
            get { return m_iwtm; }
        }

        public SimpleDistortionModel InitialStateDistribution
        {
            get { return m_idmInit; }
        }

        public SimpleDistortionModel JumpDistribution
        {
            get { return m_idm; }
        }

        public SimpleDistortionModel FinalStateDistribution
        {
            get { return m_idmFinal; }
        }

        /// <summary>
        /// The fertility stage of ComputeHMM casts this to FeaturizedFertilityModel, so a
        /// replacement of another type throws InvalidCastException there.
        /// </summary>
        public IFertilityModel FertilityModel
        {
            get { return m_fm; }
            set { m_fm = value; }
        }
    }
}
