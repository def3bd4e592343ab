/*
 * Trains a phrase alignment model with EM over sentence-aligned source and target files, writing
 * the probability table and Viterbi alignments after each round. Train configures one
 * PhraseAlignmentModel and seeds it with unit counts through UniformInit, then re-estimates it.
 * Each iteration first writes alignments with JointAlign and then runs JointIteration.
 * JointIteration collects expected phrase-pair counts either by a monotone forward-backward pass
 * (ParseFwdBwd) or by inside-outside (ParseInsideOutside) followed by GatherFractionalCounts.
 * Every pass reads both files line by line in lockstep, tokenizes through the model's
 * vocabularies, and brackets count updates with BeginSentence/EndSentence. In the ITG chart, layer
 * 0 is read as the score Match writes, layer 1 holds inside values and layer 2 holds outside
 * values.
 */
using System;
using System.Collections.Generic;
using Common.Text;
using Common.Collections;
using Common.IO;
using System.IO;
using Common.Utils;
using Pair = Common.Collections.Pair<string, string>;
using Common.MT.ITG;
using Common.LinearAlgebra;
using Common.MT.WordAlignment;
using System.Text;
using Common.Numeric;

namespace Common.MT.WordAlignment
{
    /// <summary>
    /// this is really just a place to store a bunch of functions for training
    /// a PhraseAlignmentModel in a paired fashion (that is, given corresponding
    /// sentences in source and target languages)
    /// </summary>
    public class PhraseAligner
    {
        /// <summary>
        /// see above
        /// </summary>

        public static void Train(string SourceFile, string TargetFile, string OutputFile,
            int Iterations, double ProbThreshold, string ModelType, bool VB, double Prior,
            int SourcePhraseLimit, int TargetPhraseLimit,
            double SegDiscount, bool Monotone, string GoldAlignments)
        {
            // read gold alignments
            List<PhraseAlignment> lpaGold;

            // A null, empty or whitespace-only path means no gold data; the empty list then makes
            // JointAlign skip scoring for every sentence.
            if (GoldAlignments != null && GoldAlignments.Trim().Length > 0)
            {
                lpaGold = new List<PhraseAlignment>(PhraseAlignment.Enum(GoldAlignments));
            }
            else
            {
                lpaGold = new List<PhraseAlignment>();
            }

            Logger.WriteLine("Read {0} gold standard alignments.", lpaGold.Count);

            using (new Timer("Paired alignment"))
            {
                PhraseAlignmentModel jpm = new PhraseAlignmentModel(new Vocab(), new Vocab());                
                // The name is matched case-insensitively; an unknown model type makes Enum.Parse
                // throw before any file is read.
                jpm.Type = (PhraseAlignmentModel.ModelType)Enum.Parse(typeof(PhraseAlignmentModel.ModelType), ModelType, true);
                jpm.VariationalBayes = VB;
                jpm.VBPrior = Prior;
                jpm.SourcePhraseLimit = SourcePhraseLimit;
                jpm.TargetPhraseLimit = TargetPhraseLimit;
                jpm.SegDiscount = SegDiscount;
                jpm.SetThreshold(ProbThreshold);
                                
                using (new Timer("Uniform initializer"))
                {
                    // Counts must exist before the first Reestimate so that the first alignment
                    // pass has a table to score against.
                    UniformInit(SourceFile, TargetFile, SourcePhraseLimit, TargetPhraseLimit, jpm);
                }

                using (new Timer("Re-estimating table"))
                {
                    jpm.Reestimate();
                }

                using (new Timer("Writing initial table"))
                {
                    jpm.WriteModel(OutputFile + ".initial_joint_probs", 1E-10f);
                }

                // Alignment runs before the EM step, so joint_align_i reflects the table from the
                // previous round (the initial table when i is 1), while joint_probs_i is written
                // after the update.
                for (int i = 1; i <= Iterations; i++)
                {
                    string align_file = OutputFile + ".joint_align_" + i;

                    using (new Timer("Aligning..."))
                    {
                        JointAlign(SourceFile, TargetFile, jpm, Monotone, align_file, lpaGold);
                    }

                    using (var iterationTimer = new Timer("Joint iteration " + i))
                    {
                        // JointIteration ends with Reestimate, so the shared model is updated in
                        // place and the next round's alignment uses the new table.
                        double logprob = JointIteration(SourceFile, TargetFile, ProbThreshold, jpm, Monotone);
                        Logger.WriteLine("Logprob = {0}", logprob);
                    }

                    using (new Timer("Writing table"))
                    {
                        jpm.WriteModel(OutputFile + ".joint_probs_" + i, 1E-10f);
                    }
                }
            }
        }

        /// <summary>
        /// sets all uniform alignment probabilities
        /// </summary>
        private static void UniformInit(string sSrcFile, string sTgtFile, int iSourcePhraseLimit,
            int iTargetPhraseLimit, PhraseAlignmentModel model)
        {
            int iPair = 0;

            // Lines of the two files are paired by position, so line n of the source is treated as
            // the translation of line n of the target.
            foreach (Pair pair in PairEnum<string, string>.E(FileEnum.GetLines(sSrcFile), FileEnum.GetLines(sTgtFile)))
            {
                iPair++;

                if ((iPair % 100) == 0)
                {
                    Logger.WriteLine("Pair {0}", iPair);
                    Logger.Flush();
                }

                List<int> liSource = new List<int>(VocabUtils.Tokenize(pair.First, model.SourceVocab));
                List<int> liTarget = new List<int>(VocabUtils.Tokenize(pair.Second, model.TargetVocab));

                model.BeginSentence(liSource, liTarget);

                // Spans are inclusive pairs (i, j) of at most iSourcePhraseLimit words. For 3
                // source words and a limit of 2, the spans are (0,0), (0,1), (1,1), (1,2) and
                // (2,2), and each is crossed with every target span of the same kind.
                for (int i = 0; i < liSource.Count; i++)
                {
                    for (int j = i; j < Math.Min(liSource.Count, i + iSourcePhraseLimit); j++)
                    {
                        for (int k = 0; k < liTarget.Count; k++)
                        {
                            for (int l = k; l < Math.Min(liTarget.Count, k + iTargetPhraseLimit); l++)
                            {
                                // basically, we set counts for all possible phrase
                                // pairs at 1, so in the limit, each phrase pair has
                                // the same count of occurrences, resulting in proper
                                // joint probabilities being assigned to each
                                model.IncrementPhraseCounts(liSource, liTarget,
                                    new Pair<int, int>(i, j), new Pair<int, int>(k, l), 1.0);
                            }
                        }
                    }
                }                

                // Closes the BeginSentence bracket for this pair; every count for the sentence
                // must fall between the two calls.
                model.EndSentence();
            }
        }

        /// <summary>
        /// prints out alignments in the specified format
        /// </summary>
        public static void JointAlign(string sSourceFile, string sTargetFile,
            PhraseAlignmentModel jpm, bool fMonotone, string sOutfile, List<PhraseAlignment> lpa)
        {
            int iPair = 0;

            PhraseAlignment.Eval eval = new PhraseAlignment.Eval();

            using (StreamWriter writer = new StreamWriter(sOutfile, false, Encoding.Unicode))
            {
                foreach (Pair pair in PairEnum<string, string>.E(FileEnum.GetLines(sSourceFile),
                    FileEnum.GetLines(sTargetFile)))
                {
                    iPair++;

                    if ((iPair % 100) == 0)
                    {
                        Logger.WriteLine("Pair {0}", iPair);
                        Logger.Flush();
                    }

                    List<int> liSource = new List<int>(VocabUtils.Tokenize(pair.First, jpm.SourceVocab));
                    List<int> liTarget = new List<int>(VocabUtils.Tokenize(pair.Second, jpm.TargetVocab));

                    // Three layers match the layout used by the non-monotone EM pass; the chart is
                    // refilled from the current table for each sentence.
                    ItgChart<double> ng = new ItgChart<double>(liSource.Count, liTarget.Count, 3, 0.0);

                    jpm.Match(iPair, liSource, liTarget, ng);

                    double dLogViterbiProb;
                    // The Viterbi log probability comes back through the out parameter; the
                    // monotone and non-monotone parsers take different rule weights.
                    ItgTree tree = (fMonotone) ? ItgTree.ViterbiParseMonotone(ng, 1.0, 1.0, out dLogViterbiProb)
                        : ItgTree.ViterbiParse(ng, 0.3f, 0.3f, 0.3f, out dLogViterbiProb);

                    // Each sentence produces three output lines: the score line, the tree string
                    // and the alignment.
                    writer.WriteLine("@@VC={0}", dLogViterbiProb);

                    writer.WriteLine(tree.GetString(liSource, liTarget, jpm.SourceVocab, jpm.TargetVocab));

                    PhraseAlignment pa = tree.Alignment(liSource, liTarget, jpm.SourceVocab, jpm.TargetVocab);

                    // Gold alignments are matched by position, so sentence iPair (1-based) is
                    // compared with lpa[iPair - 1]; sentences past the end of the gold list are
                    // still written but are not scored.
                    if (iPair <= lpa.Count)
                    {
                        eval.Add(pa.Compare(lpa[iPair - 1]));
                    }

                    writer.WriteLine(pa.ToString());
                }
            }

            // The evaluation summary is logged once, after the writer has been closed.
            Logger.WriteLine(eval.ToString());
        }

        /// <summary>
        /// performs one iteration of EM training for word alignment
        /// </summary>
        public static double JointIteration(string sSourceFile, string sTargetFile,
            double fThreshold, PhraseAlignmentModel jpm, bool fMonotone)
        {
            int iPair = 0;
            double dLogprobSum = 0.0;

            foreach (Pair pair in PairEnum<string, string>.E(FileEnum.GetLines(sSourceFile), FileEnum.GetLines(sTargetFile)))
            {
                iPair++;

                if ((iPair % 100) == 0)
                {
                    Logger.WriteLine("Pair {0}", iPair);
                    Logger.Flush();
                }

                List<int> liSource = new List<int>(VocabUtils.Tokenize(pair.First, jpm.SourceVocab));
                List<int> liTarget = new List<int>(VocabUtils.Tokenize(pair.Second, jpm.TargetVocab));

                // In the monotone path, ParseFwdBwd adds the counts itself; a return of 0 means
                // the sentence could not be parsed and adds nothing to the log probability.
                if (fMonotone)
                {
                    // A single layer is enough because forward-backward only reads the layer 0
                    // scores.
                    ItgChart<double> c = new ItgChart<double>(liSource.Count, liTarget.Count, 1, 0.0);
                    jpm.Match(iPair, liSource, liTarget, c);                    
                    double dProb = ParseFwdBwd(liSource, liTarget, c, jpm);

                    if (dProb != 0.0)
                    {
                        dLogprobSum += Math.Log(dProb);
                    }
                }
                else
                {
                    ItgChart<double> ng = new ItgChart<double>(liSource.Count, liTarget.Count, 3, 0.0);
                    jpm.Match(iPair, liSource, liTarget, ng);
                    // Concatenation, inversion and emission are weighted equally; the same
                    // emission weight, 0.333, is passed to GatherFractionalCounts so that the
                    // posteriors use the same rule probability as the parse.
                    double dProb = ParseInsideOutside(ng, 0.333f, 0.333f, 0.333f);
                    double dLogprob = Math.Log(dProb);

                    // A zero sentence probability gives a log of negative infinity; such sentences
                    // contribute neither counts nor log probability.
                    if (!MathExt.IsFinite(dLogprob))
                    {
                        Logger.WriteLine("Bad logprob on sentence " + iPair);
                    }
                    else
                    {
                        // Derivations are logged only for the first three sentences, iPair 1 to 3.
                        bool fVerbose = iPair < 4;
                        GatherFractionalCounts(liSource, liTarget, ng, jpm, 0.333f, dProb, fThreshold, fVerbose);
                        dLogprobSum += dLogprob;
                    }
                }
            }

            // The table is re-normalized once, after counts from all sentences have been gathered.
            jpm.Reestimate();

            return dLogprobSum;
        }


        /// <summary>
        /// performs inside and outside computation on the specified chart.
        /// input chart must have grammar score assigned already.
        /// </summary>
        /// <param name="c"></param>
        /// <param name="fConcat">the probability of concatenation rules</param>
        /// <param name="fInvert">the probability of inverted rules</param>
        /// <param name="fEmit">the probability of terminal rules</param>
        /// <returns></returns>
        public static double ParseInsideOutside(ItgChart<double> c, double fConcat,
            double fInvert, double fEmit)
        {
            // inside pass
            for (int span = 1; span <= c.SourceLen; span++)
            {
                // The source span grows in the outer loop, and every split point k lies strictly
                // inside it, so both children always have a smaller source span and their inside
                // values are already complete.
                for (int len = 1; len <= c.TargetLen; len++)
                {
                    for (int i = 0; i <= c.SourceLen - span; i++)
                    {
                        int iend = i + span;

                        for (int j = 0; j <= c.TargetLen - len; j++)
                        {
                            int jend = j + len;

                            // emission rules
                            double dProb = fEmit * c[i, iend, j, jend, 0];

                            // straight and inverted combination rules
                            for (int k = i + 1; k < iend; k++)
                            {
                                // Split p lies strictly inside the target span, so no child is
                                // empty on either side. A straight rule pairs (i..k, j..p) with
                                // (k..iend, p..jend); an inverted rule pairs (i..k, p..jend) with
                                // (k..iend, j..p).
                                for (int p = j + 1; p < jend; p++)
                                {
                                    dProb += fConcat *
                                        c[i, k, j, p, 1] * c[k, iend, p, jend, 1];
                                    dProb += fInvert *
                                        c[i, k, p, jend, 1] * c[k, iend, j, p, 1];
                                }
                            }

                            // The inside value goes to layer 1. For a cell with one source or one
                            // target word no split exists, so the value is just fEmit times layer
                            // 0.
                            c[i, iend, j, jend, 1] = dProb;
                        } // end for j
                    } // end for i
                } // end for len
            } // end for span

            // outside pass
            double dLogprob = (double)c[0, c.SourceLen, 0, c.TargetLen, 1];
            // The root's outside value is 1. dLogprob holds the root's inside probability, not its
            // logarithm, and the caller takes the log.
            c[0, c.SourceLen, 0, c.TargetLen, 2] = 1.0;

            // Parents are visited from the largest source span down, so a cell's outside value has
            // received mass from every parent before it passes mass on to its own children.
            for (int span = c.SourceLen; span >= 1; span--)
            {
                for (int len = c.TargetLen; len >= 1; len--)
                {
                    for (int i = 0; i <= c.SourceLen - span; i++)
                    {
                        int iend = i + span;

                        for (int j = 0; j <= c.TargetLen - len; j++)
                        {
                            int jend = j + len;

                            double dProb = (double)c[i, iend, j, jend, 2];

                            // distribute mass
                            for (int k = i + 1; k < iend; k++)
                            {
                                for (int p = j + 1; p < jend; p++)
                                {
                                    // Each child gains the parent's outside value times the rule
                                    // weight times its sibling's inside value, mirroring the
                                    // inside products term by term. Emission adds no outside mass
                                    // to smaller cells.
                                    c[i, k, j, p, 2] +=
                                        (double)dProb * fConcat * c[k, iend, p, jend, 1];
                                    c[k, iend, p, jend, 2] +=
                                        (double)dProb * fConcat * c[i, k, j, p, 1];
                                    c[i, k, p, jend, 2] +=
                                        (double)dProb * fInvert * c[k, iend, j, p, 1];
                                    c[k, iend, j, p, 2] +=
                                        (double)dProb * fInvert * c[i, k, p, jend, 1];
                                }
                            }
                        }
                    }
                }
            }

            // The caller reads layers 0 and 2 from the chart afterwards, so the chart must not be
            // reused before the counts are gathered.
            return dLogprob;
        }

        /// <summary>
        /// Segments both sentences left to right into aligned phrase pairs. mForward[i, j] is the
        /// total probability of covering the first i source words and the first j target words, and
        /// c[k, i, l, j, 0] scores source k..i-1 paired with target l..j-1. For 2 by 2 words,
        /// mForward[2,2] = c[0,2,0,2] + c[0,1,0,1]·c[1,2,1,2].
        /// </summary>
        private static double ParseFwdBwd(List<int> liSource, List<int> liTarget,
            ItgChart<double> c, PhraseAlignmentModel jpm)
        {
            // forward pass
            Matrix<double> mForward = new Matrix<double>(c.SourceLen + 1, c.TargetLen + 1);
            mForward[0, 0] = 1.0;

            // Every phrase needs at least one word on each side (k < i and l < j), so column 0
            // stays 0 except at the start cell.
            for (int i = 1; i <= c.SourceLen; i++)
            {
                for (int j = 0; j <= c.TargetLen; j++)
                {
                    if (i == 0 && j == 0) continue;

                    double dProb = 0.0;

                    for (int k = 0; k < i; k++)
                    {
                        for (int l = 0; l < j; l++)
                        {
                            if (k == i && l == j) continue;

                            dProb += mForward[k, l] * c[k, i, l, j, 0];
                        }
                    }

                    mForward[i, j] = dProb;
                }
            }

            // Returning before BeginSentence means no counts are added for an unparseable
            // sentence, and JointIteration skips its log probability.
            if (MathExt.IsFinite(mForward[c.SourceLen, c.TargetLen]) == false ||
                mForward[c.SourceLen, c.TargetLen] == 0.0)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("WARNING: can't parse");
                sb.AppendLine(VocabUtils.Untokenize(liSource, jpm.SourceVocab));
                sb.AppendLine(VocabUtils.Untokenize(liTarget, jpm.TargetVocab));

                return 0.0;
            }
            
            // backward pass
            Matrix<double> mBackward = new Matrix<double>(c.SourceLen + 1, c.TargetLen + 1);
            mBackward[c.SourceLen, c.TargetLen] = 1.0;

            // mBackward[i, j] sums over the next phrase pair starting at (i, j); the last row and
            // column stay 0 apart from the corner, because no non-empty phrase can start there.
            for (int i = c.SourceLen; i >= 0; i--)
            {
                for (int j = c.TargetLen; j >= 0; j--)
                {
                    if (i == c.SourceLen && j == c.TargetLen) continue;

                    double dProb = 0.0;

                    for (int k = i + 1; k <= c.SourceLen; k++)
                    {
                        for (int l = j + 1; l <= c.TargetLen; l++)
                        {
                            if (i == k && j == l) continue;

                            dProb += c[i, k, j, l, 0] * mBackward[k, l];
                        }
                    }

                    mBackward[i, j] = dProb;
                }
            }

            double dLogprob2 = mBackward[0, 0];

            // A relative disagreement above 1% between the forward and backward totals throws and
            // stops training; the division is safe because the total was already checked to be
            // non-zero.
            if (Math.Abs((mForward[c.SourceLen, c.TargetLen] - dLogprob2) / mForward[c.SourceLen, c.TargetLen]) > 0.01)
            {
                throw new Exception("probs don't add up!");
            }

            // OK!

            // increment counts
            jpm.BeginSentence(liSource, liTarget);

            // The posterior of each phrase pair is forward × score × backward / total. Ends are
            // stored as inclusive indices (k - 1, l - 1), the same form UniformInit uses, and
            // pairs with zero posterior are still passed to the model.
            for (int i1 = 0; i1 <= c.SourceLen; i1++)
            {
                for (int k = i1 + 1; k <= c.SourceLen; k++)
                {
                    for (int j = 0; j <= c.TargetLen; j++)
                    {
                        for (int l = j + 1; l <= c.TargetLen; l++)
                        {
                            if (i1 == k && j == l) continue;

                            jpm.IncrementPhraseCounts(liSource, liTarget,
                                new Pair<int, int>(i1, k - 1), new Pair<int, int>(j, l - 1),
                                mForward[i1, j] * c[i1, k, j, l, 0] * mBackward[k, l]
                                / mForward[c.SourceLen, c.TargetLen]);
                        }
                    }
                }
            }

            jpm.EndSentence();

            // Returns the plain sentence probability; JointIteration takes its log.
            return mForward[c.SourceLen, c.TargetLen];
        }

        /// <summary>
        /// gather fractional counts. inefficient, assumes inside/outside values are already
        /// computed
        /// </summary>
        /// <param name="c"></param>
        /// <param name="dEmit"></param>
        /// <param name="fProb"></param>
        /// <param name="fThreshold">documents below this threshold are pruned</param>
        /// <param name="fVerbose">show derivation for each entry</param>
        public static void GatherFractionalCounts(List<int> liSrc, List<int> liTgt,
            ItgChart<double> c, PhraseAlignmentModel jpm, double dEmit, double fProb,
            double fThreshold, bool fVerbose)
        {
            // The threshold is set again for each sentence with the same value Train passed at
            // setup.
            jpm.BeginSentence(liSrc, liTgt);
            jpm.SetThreshold(fThreshold);

            for (int span = 1; span <= c.SourceLen; span++)
            {
                for (int len = 1; len <= c.TargetLen; len++)
                {
                    for (int i = 0; i <= c.SourceLen - span; i++)
                    {
                        int iend = i + span;

                        for (int j = 0; j <= c.TargetLen - len; j++)
                        {
                            int jend = j + len;

                            // This is the expected use of the emission rule at this cell: layer 0
                            // × outside × dEmit / sentence probability. For example, 0.03 × 0.5 ×
                            // 0.333 / 0.01 ≈ 0.4995.
                            double dEmitted = c[i, iend, j, jend, 0] * c[i, iend, j, jend, 2] * dEmit / fProb;

                            // The spans are converted to inclusive ends, matching the other count
                            // calls.
                            jpm.IncrementPhraseCounts(liSrc, liTgt, new Pair<int, int>(i, iend - 1),
                                new Pair<int, int>(j, jend - 1), dEmitted);

                            // Only cells that received non-zero mass are printed, which keeps the
                            // log small for long sentences.
                            if (fVerbose && dEmitted > 0)
                            {
                                StringBuilder sb = new StringBuilder();

                                for (int p = i; p < iend; p++)
                                {
                                    sb.AppendFormat("{0}:{1} ", p, jpm.SourceVocab[liSrc[p]]);
                                }

                                sb.Append("-->");

                                for (int p = j; p < jend; p++)
                                {
                                    sb.AppendFormat(" {0}:{1}", p, jpm.TargetVocab[liTgt[p]]);
                                }

                                // The first printed factor is the inside value from layer 1, while
                                // dEmitted uses layer 0 times dEmit; the two agree for cells with
                                // one source or one target word, where no split exists.
                                sb.AppendFormat(" = {0:0.000000000} * {1:0.000000000} / {2:0.000000000} = {3:0.000000000}",
                                    c[i, iend, j, jend, 1], c[i, iend, j, jend, 2], fProb, dEmitted);

                                Common.Utils.Logger.WriteLine(sb.ToString());
                            }
                        }
                    }
                }
            }

            // Ends the sentence bracket; Reestimate in JointIteration normalizes these counts only
            // after all sentences have been processed.
            jpm.EndSentence();
        }
    }
}
