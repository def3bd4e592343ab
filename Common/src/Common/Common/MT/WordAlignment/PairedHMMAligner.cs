/*
 * Trains a pair of HMM word aligners over a parallel corpus, one in each direction, and uses two
 * trained aligners to write symmetrized word alignments. PairHMM builds a Model 1 corpus and
 * translation table for source-to-target and for target-to-source, runs both Model 1 EM passes
 * side by side and writes both tables. It then seeds two HMMAligners from those tables and calls
 * PairedIterate once per HMM iteration. PairedIterate gets each sentence pair's posterior matrices
 * from both aligners, checks them with CheckPosterior and combines them in place with
 * MixPosteriorMatrices, so each aligner takes counts from the shared values; it then renormalizes
 * both models. PairedAlignFile reads the same kind of line pairs and writes one merged MPM
 * alignment per pair.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Common.LinearAlgebra;
using Common.Collections;
using Common.Utils;
using Common.Text;
using Common.IO;
using Common.MT.ITG;

namespace Common.MT.WordAlignment
{
    /// <summary>
    /// Holds only static methods and no fields; all model state lives in the HMMAligner objects
    /// passed between the methods.
    /// </summary>
    public class PairedHMMAligner
    {
        /// <summary>
        /// Returns the fore aligner (source words observed, target words as states) as First and
        /// the back aligner (roles swapped) as Second.
        /// </summary>
        public static Pair<HMMAligner, HMMAligner> PairHMM(string sSourceFile, string sTargetFile,
                                                            string sOutputForeFile, string sOutputBackFile,
                                                            int iM1Iterations, int iHMMIterations, float fThreshold,
                                                            bool fExtractPhrases, int threads)
        {

            using (Timer z = new Timer("Paired HMM alignment"))
            {
                // Corpus files are named after the table outputs, so an output of "m1.fore" gives
                // a corpus file "m1.fore.corpus".
                string sOutputForeCorpusFile = sOutputForeFile + ".corpus";
                string sOutputBackCorpusFile = sOutputBackFile + ".corpus";
                // Fore

                UniformWordTranslationModel wtmFore = new UniformWordTranslationModel();
                // The back corpus below is built from the same two files in swapped order, so each
                // direction has its own vocabularies and t-table.
                ModelOneCorpus mocFore = new ModelOneCorpus(sSourceFile, sTargetFile, sOutputForeCorpusFile);
                BinarySearchTTableStorage btsFore = new BinarySearchTTableStorage(mocFore);
                // Prev is what an iteration reads and Cur is what it fills; the first iteration
                // reads the uniform model, and from then on both names refer to the same table.
                IWordTranslationModel wtmCurFore = btsFore;
                IWordTranslationModel wtmPrevFore = wtmFore;

                // Back
                UniformWordTranslationModel wtmBack = new UniformWordTranslationModel();
                ModelOneCorpus mocBack = new ModelOneCorpus(sTargetFile, sSourceFile, sOutputBackCorpusFile);
                BinarySearchTTableStorage btsBack = new BinarySearchTTableStorage(mocBack);
                IWordTranslationModel wtmCurBack = btsBack;
                IWordTranslationModel wtmPrevBack = wtmBack;

                // Paired M1 training

                for (int i = 1; i <= iM1Iterations; i++)
                {
                    // Fore and back Model 1 passes run one after the other in each iteration and
                    // do not share counts; only the HMM stage couples them.
                    using (Timer x = new Timer("iteration " + i))
                    {
                        double dLogprobFore = ModelOneCompute.Compute(wtmPrevFore, btsFore, mocFore.Pairs(), mocFore.SourceVocab,
                                                                      mocFore.TargetVocab, fThreshold, 0.0, threads);
                        double dLogprobBack = ModelOneCompute.Compute(wtmPrevBack, btsBack, mocBack.Pairs(), mocBack.SourceVocab,
                                                                      mocBack.TargetVocab, fThreshold, 0.0, threads);
                        Logger.WriteLine("Logprob : {0} // {1}", dLogprobFore, dLogprobBack);
                        // After this swap the table is read and refilled in place. If
                        // iM1Iterations is 0, no Compute runs and the tables written and passed to
                        // the HMMs are the storage objects as constructed.
                        wtmPrevFore = wtmCurFore;
                        wtmPrevBack = wtmCurBack;

                    }

                }

                // The tables are written before any HMM iteration runs.
                using (Timer x = new Timer("Writing fore m1 table"))
                {
                    using (StreamWriter sw = new StreamWriter(sOutputForeFile))
                        ModelOne.WriteModel(sw, wtmCurFore, mocFore, fThreshold);
                }
                using (Timer x = new Timer("Writing back m1 table"))
                {
                    using (StreamWriter sw = new StreamWriter(sOutputBackFile))
                        ModelOne.WriteModel(sw, wtmCurBack, mocBack, fThreshold);
                }
                // Paired HMM training

                HMMAligner haFore = new HMMAligner(mocFore.SourceVocab, mocFore.TargetVocab, btsFore, wtmCurFore, mocFore.NullToken);
                // Both aligners get the same settings. With the fertility model off, PairedIterate
                // skips its fertility recompute step.
                haFore.UseFertilityModel = false;
                haFore.UpdateType = UpdateType.Exact;
                haFore.AlignmentType = AlignmentType.Viterbi;

                // The back aligner observes target words and uses source words as states, so its
                // vocabularies are the swapped ones from mocBack.
                HMMAligner haBack = new HMMAligner(mocBack.SourceVocab, mocBack.TargetVocab, btsBack, wtmCurBack, mocBack.NullToken);
                haBack.UseFertilityModel = false;
                haBack.UpdateType = UpdateType.Exact;
                haBack.AlignmentType = AlignmentType.Viterbi;

                for (int i = 1; i <= iHMMIterations; i++)
                {
                    // Each HMM iteration is one full pass over the raw text files. PairedIterate
                    // tokenizes them again with the aligners' vocabularies, and fThreshold is
                    // passed on as its smoothing value.
                    using (Timer x = new Timer("HMM iteration " + i))
                    {

                        // Do actual HMM training
                        Pair<double, double> pLogprob = PairedIterate(sSourceFile, sTargetFile, fThreshold, haFore, haBack);

                        Logger.WriteLine("Logprob : {0} // {1}", pLogprob.First, pLogprob.Second);
                    }

                }

                // Returning from inside the using block still disposes the outer Timer.
                return new Pair<HMMAligner, HMMAligner>(haFore, haBack); ;
            }
        }


        /// <summary>
        /// Tokenizes a fixed sample string and discards the result.
        /// </summary>
        public static void TT()
        {
            TreebankToker.TokenizeWithBackpointers("@Sample_Useres mandei 15 SMS  !!!  :(");
        }


        /// <summary>
        /// Aligns each line pair with both trained aligners and writes one merged alignment per
        /// pair to sOutfile. dSmoothingValue goes straight to LogprobPosterior.
        /// </summary>
        public static void PairedAlignFile(string sSrcFile, string sTgtFile, string sOutfile, double dSmoothingValue,
                                           HMMAligner haFore, HMMAligner haBack, bool fExtractPhrases)
        {
            int iLineNum = 0;
            double dFore = 0, dBack = 0;


            using (StreamWriter swOut = new StreamWriter(sOutfile))
            {
                // Source and target lines are read in lockstep, so line n of one file is paired
                // with line n of the other.
                foreach (Pair<string, string> pLines in PairEnum<string, string>.E(FileEnum.GetLines(sSrcFile),
                                                                                   FileEnum.GetLines(sTgtFile)))
                {
                    iLineNum++;
                    if (iLineNum % 100 == 0)
                    {
                        Logger.WriteLine("Pair {0}", iLineNum);
                        Logger.Flush();
                    }

                    // Source tokens are the fore observations and target tokens the fore states;
                    // the back pair below swaps which vocabulary is used for each line.
                    List<int> liSrcFore = new List<int>(VocabUtils.Tokenize(pLines.First, haFore.ObsrvVocab));
                    List<int> liTgtFore = new List<int>(VocabUtils.Tokenize(pLines.Second, haFore.StateVocab));

                    Matrix<double> mptFore;
                    // The code below reads mptFore as one row per source word and twice as many
                    // columns as target words: first the target positions, then an equal block of
                    // NULL states.
                    double dLogProbFore = haFore.LogprobPosterior(liSrcFore, liTgtFore,
                                                      dSmoothingValue, out mptFore);


                    List<int> liTgtBack = new List<int>(VocabUtils.Tokenize(pLines.Second, haBack.ObsrvVocab));
                    List<int> liSrcBack = new List<int>(VocabUtils.Tokenize(pLines.First, haBack.StateVocab));

                    Matrix<double> mptBack;
                    double dLogProbBack = haBack.LogprobPosterior(liTgtBack, liSrcBack,
                                                      dSmoothingValue, out mptBack);


                    dFore += dLogProbFore;
                    dBack += dLogProbBack;

                    // First alignment coordinates
                    WordAlignedPair wapFore = haFore.MPMAlignment(liSrcFore, liTgtFore, mptFore);
                    WordAlignedPair wapBack = haBack.MPMAlignment(liTgtBack, liSrcBack, mptBack);

                    // The back alignment is merged into the fore one and bidirectional
                    // associations are computed before the single write.
                    wapFore.AddBackwards(wapBack);
                    wapFore.ComputeBidiAssocs();

                    wapFore.WriteAlignment(swOut);


                    // Fore table
                    ItgChart<double> itgForePrune = new ItgChart<double>(liSrcFore.Count, liTgtFore.Count, 1, 0);

                    // Collapses the NULL block into one extra column. With 3 target words, row i
                    // copies columns 0 to 2 and puts the sum of columns 3 to 5 into column 3.
                    Matrix<double> mForePosterior = new Matrix<double>(liSrcFore.Count, liTgtFore.Count + 1);
                    for (int i = 0; i < liSrcFore.Count; i++)
                    {
                        for (int j = 0; j < liTgtFore.Count; j++)
                            mForePosterior[i, j] = mptFore[i, j];

                        double dCur = 0;
                        for (int j2 = liTgtFore.Count; j2 < liTgtFore.Count * 2; j2++)
                            dCur += mptFore[i, j2];

                        mForePosterior[i, liTgtFore.Count] = dCur;
                    }

                    // A label grid one row and one column larger than the posterior: row 0 has
                    // target words with "[NULL]" last, column 0 has source words, and the cells
                    // hold values with three decimals.
                    Matrix<string> msRef = new Matrix<string>(mForePosterior.Rows + 1, mForePosterior.Cols + 1);

                    msRef[0, 0] = "";
                    msRef[0, liTgtFore.Count + 1] = "[NULL]";

                    for (int i = 0; i < liSrcFore.Count; i++)
                        msRef[i + 1, 0] = haFore.ObsrvVocab[liSrcFore[i]];

                    for (int i = 0; i < liTgtFore.Count; i++)
                        msRef[0, i + 1] = haFore.StateVocab[liTgtFore[i]];

                    for (int i = 0; i < mForePosterior.Rows; i++)
                        for (int j = 0; j < mForePosterior.Cols; j++)
                            msRef[i + 1, j + 1] = mForePosterior[i, j].ToString("0.000");

                    // Prunes on the collapsed fore matrix, NULL column included.
                    if (fExtractPhrases)
                        TicTacToePruning.PruneOneWay(mForePosterior, 0.01, 1E-99, itgForePrune, false);


                    // Back table
                    Matrix<double> mBackPosterior = new Matrix<double>(liTgtBack.Count, liSrcBack.Count + 1);
                    // Same collapse for the back direction: rows are target words, and the last
                    // column sums the source NULL block.
                    for (int i = 0; i < liTgtBack.Count; i++)
                    {
                        for (int j = 0; j < liSrcBack.Count; j++)
                            mBackPosterior[i, j] = mptBack[i, j];

                        double dCur = 0;
                        for (int j2 = liSrcBack.Count; j2 < liSrcBack.Count * 2; j2++)
                            dCur += mptBack[i, j2];

                        mBackPosterior[i, liSrcBack.Count] = dCur;
                    }

                    // The fore label grid is replaced rather than kept, and rebuilt with the back
                    // roles.
                    msRef = new Matrix<string>(mBackPosterior.Rows + 1, mBackPosterior.Cols + 1);

                    msRef[0, 0] = "";
                    msRef[0, liSrcBack.Count + 1] = "[NULL]";

                    for (int i = 0; i < liTgtBack.Count; i++)
                        msRef[i + 1, 0] = haBack.ObsrvVocab[liTgtBack[i]];

                    for (int i = 0; i < liSrcBack.Count; i++)
                        msRef[0, i + 1] = haBack.StateVocab[liSrcBack[i]];

                    for (int i = 0; i < mBackPosterior.Rows; i++)
                        for (int j = 0; j < mBackPosterior.Cols; j++)
                            msRef[i + 1, j + 1] = mBackPosterior[i, j].ToString("0.000");
                }
            }
        }


        /// <summary>
        /// Writes source tokens i through j and target tokens k through l, both inclusive,
        /// separated by " |||". With i=0, j=1, k=2, l=2 the line is " s0 s1 ||| t2". vocab maps
        /// source IDs and vocab_5 maps target IDs.
        /// </summary>
        public static void PrintPhrase(StreamWriter swPhrases, List<int> liSrcFore, List<int> liTgtFore, Vocab vocab,
                                        Vocab vocab_5, int i, int j, int k, int l)
        {
            for (int a = i; a <= j; a++)
                swPhrases.Write(" {0}", vocab[liSrcFore[a]]);

            swPhrases.Write(" |||");

            for (int a = k; a <= l; a++)
                swPhrases.Write(" {0}", vocab_5[liTgtFore[a]]);

            swPhrases.WriteLine();
        }


        /// <summary>
        /// One EM pass for both aligners. Counts are cleared first so the pass starts from zero,
        /// and the renormalization at the end turns the counts into new parameters. Returns the
        /// summed fore and back log probabilities.
        /// </summary>
        public static Pair<double, double> PairedIterate(string sSourceFile, string sTargetFile, double dSmoothingValue,
                                                         HMMAligner haFore, HMMAligner haBack)
        {
            // Fore table
            haFore.TCounts.ClearLambdaC();


            // Back table
            haBack.TCounts.ClearLambdaC();


            int iLineNum = 0;
            double dFore = 0, dBack = 0;

            foreach (Pair<string, string> pLines in PairEnum<string, string>.E(FileEnum.GetLines(sSourceFile),
                                                                               FileEnum.GetLines(sTargetFile)))
            {
                iLineNum++;
                if (iLineNum % 100 == 0)
                {
                    Logger.WriteLine("Pair {0}", iLineNum);
                    Logger.Flush();
                }

                // Check whether observation (source) is empty
                List<int> liSrcFore = new List<int>(VocabUtils.Tokenize(pLines.First, haFore.ObsrvVocab));
                // Empty source or target lines are skipped before any posterior is computed. Only
                // the fore tokenizations are tested, and the back ones tokenize the same two
                // lines.
                if (liSrcFore.Count == 0)
                {
                    Logger.WriteLine("Empty source sentence at pair {0}; skipping.", iLineNum);
                    continue;
                }

                // Check whether state (target) is empty
                List<int> liTgtFore = new List<int>(VocabUtils.Tokenize(pLines.Second, haFore.StateVocab));
                if (liTgtFore.Count == 0)
                {
                    Logger.WriteLine("Empty target sentence at pair {0}; skipping.", iLineNum);
                    continue;
                }

                // Any exception inside this block is logged and the pair gives no counts. Its log
                // probabilities are still in the totals if the failure comes after they were
                // added.
                try
                {
                    // With posterior symmetrization
                    Matrix<double> mptFore;
                    double dLogProbFore = haFore.LogprobPosterior(liSrcFore, liTgtFore,
                                                      dSmoothingValue, out mptFore);


                    List<int> liTgtBack = new List<int>(VocabUtils.Tokenize(pLines.Second, haBack.ObsrvVocab));
                    List<int> liSrcBack = new List<int>(VocabUtils.Tokenize(pLines.First, haBack.StateVocab));

                    Matrix<double> mptBack;
                    double dLogProbBack = haBack.LogprobPosterior(liTgtBack, liSrcBack,
                                                      dSmoothingValue, out mptBack);


                    dFore += dLogProbFore;
                    dBack += dLogProbBack;

                    // Each fore row must sum to 1 within 0.05 over both column blocks; a row
                    // summing to 0.93 throws and the pair is skipped.
                    for (int i = 0; i < liSrcFore.Count; i++)
                    {
                        double dSum = 0;

                        for (int j = 0; j < liTgtFore.Count * 2; j++)
                            dSum += mptFore[i, j];

                        if (Math.Abs(1 - dSum) > 0.05)
                            throw new Exception("bad fore posterior " + dSum);
                    }

                    for (int i = 0; i < liTgtBack.Count; i++)
                    {
                        double dSum = 0;

                        for (int j = 0; j < liSrcBack.Count * 2; j++)
                            dSum += mptBack[i, j];

                        if (Math.Abs(1 - dSum) > 0.05)
                            throw new Exception("bad back posterior " + dSum);
                    }

                    // The first checks use a sum tolerance of 0.01. Mixing scales the NULL columns
                    // and multiplies the word cells, so rows no longer sum to 1, and the later
                    // checks test only each cell's validity.
                    CheckPosterior(mptFore, true);
                    CheckPosterior(mptBack, true);

                    // Both matrices are changed in place. After this call the word-to-word cells
                    // of the two matrices hold identical values, which is what couples the two
                    // aligners' counts.
                    MixPosteriorMatrices(liSrcFore.Count, liTgtFore.Count, mptFore, mptBack);

                    CheckPosterior(mptFore, false);
                    CheckPosterior(mptBack, false);

                    haFore.AddFracCountsFromPosteriorMatrix(liSrcFore, liTgtFore, mptFore);

                    haBack.AddFracCountsFromPosteriorMatrix(liTgtBack, liSrcBack, mptBack);
                }
                catch (Exception e)
                {
                    Logger.WriteLine("Exception on line {0}: {1}", iLineNum, e.ToString());
                }
            }


            // Do last update for lambda counts
            {
                // Turns the t-table counts into probabilities and recomputes the initial, jump and
                // final distributions. The cast throws InvalidCastException if TCounts does not
                // implement ITTableStorage2.
                ITTableStorage2 iT = (ITTableStorage2)haFore.TCounts;
                iT.ComputeNormalizedProbsFromCounts(0.0, haFore.ObsrvVocab.Count);

                haFore.InitialStateDistribution.RecomputeProbs();
                haFore.JumpDistribution.RecomputeProbs();
                haFore.FinalStateDistribution.RecomputeProbs();

                if (haFore.UseFertilityModel)
                    haFore.FertilityModel.RecomputeProbs();

                iT = (ITTableStorage2)haBack.TCounts;
                iT.ComputeNormalizedProbsFromCounts(0.0, haBack.ObsrvVocab.Count);

                haBack.InitialStateDistribution.RecomputeProbs();
                haBack.JumpDistribution.RecomputeProbs();
                haBack.FinalStateDistribution.RecomputeProbs();

                if (haBack.UseFertilityModel)
                    haBack.FertilityModel.RecomputeProbs();
            }

            return new Pair<double, double>(dFore, dBack);
        }

        /// <summary>
        /// Each cell must pass HMMAligner.IsValidProb, over every row and column of m. With
        /// fCheckSum set, each row must also sum to 1 within 0.01. The first failure throws.
        /// </summary>
        public static void CheckPosterior(Matrix<double> m, bool fCheckSum)
        {
            for (int i = 0; i < m.Rows; i++)
            {
                double dSum = 0;

                for (int j = 0; j < m.Cols; j++)
                {
                    if (!HMMAligner.IsValidProb(m[i, j]))
                        throw new Exception("bad post prob -- " + m[i, j]);

                    dSum += m[i, j];
                }

                if (fCheckSum && Math.Abs(1 - dSum) > 0.01)
                    throw new Exception("post probs don't sum to 1 -- " + dSum);
            }
        }

        /**
         * Average fore and back alignment posteriors having corrected for internal source and target distributions.
         * In other words, we obtain joint P(t,s) probabilities.
         * 
         * We also don't allow for NULL alignments where both s and t are NULL.
         */
        public static void MixPosteriorMatrices(int iSourceWords, int iTargetWords, Matrix<double> mForePost,
                                                Matrix<double> mBackPost)
        {
            // For each target word, the chance under the fore posteriors that no source word links
            // to it. Two source words with 0.5 and 0.2 give (1-0.5)(1-0.2) = 0.4. These products,
            // and the ones below, must be taken before the word cells are overwritten at the end.
            double[] pNoAlignmentFore = new double[iTargetWords];

            for (int j = 0; j < iTargetWords; j++)
            {
                double dTmp = 1;

                for (int i = 0; i < iSourceWords; i++)
                    dTmp *= 1 - mForePost[i, j];

                pNoAlignmentFore[j] = dTmp;
            }


            // The same product for each source word, taken down the back matrix's column i over
            // all target rows.
            double[] pNoAlignmentBack = new double[iSourceWords];

            for (int i = 0; i < iSourceWords; i++)
            {
                double dTmp = 1;

                for (int j = 0; j < iTargetWords; j++)
                    dTmp *= 1 - mBackPost[j, i];

                pNoAlignmentBack[i] = dTmp;
            }


            // Add forward NULL probs to backwards alignment
            if (iSourceWords > 0)
            {
                // Scales each back NULL cell by the fore chance that the target word has no link.
                // A NULL mass of 0.3 with a no-link chance of 0.4 becomes 0.12, so NULL keeps its
                // weight only where the fore direction also leaves the word unaligned.
                for (int j = 0; j < iTargetWords; j++)
                {
                    for (int j2 = iSourceWords; j2 < iSourceWords * 2; j2++)
                        // don't allow null-null
                        mBackPost[j, j2] *= pNoAlignmentFore[j];
                }
            }

            // Add backwards NULL probs to forward alignment
            if (iTargetWords > 0)
            {
                // The same scaling for fore NULL cells, using the back chance that the source word
                // has no link.
                for (int i = 0; i < iSourceWords; i++)
                {
                    for (int j2 = iTargetWords; j2 < iTargetWords * 2; j2++)
                        // don't allow null-null
                        mForePost[i, j2] *= pNoAlignmentBack[i];
                }
            }

            // Each word pair gets the product of the two directions, written into both matrices:
            // fore 0.8 and back 0.5 give 0.4 in mForePost[i, j] and in mBackPost[j, i].
            for (int i = 0; i < iSourceWords; i++)
            {
                for (int j = 0; j < iTargetWords; j++)
                {
                    double dCur = mForePost[i, j] * mBackPost[j, i];

                    mForePost[i, j] = mBackPost[j, i] = dCur;
                }
            }
        }
    }
}
