/*
 * Runs one expectation-maximization iteration of the word translation model. The E-step walks the
 * corpus and adds fractional alignment counts for every source word against every target word and
 * a null word, into one storage object shared by all threads. The M-step then turns those counts
 * into probabilities normalized per target word. The return value is the corpus log-likelihood
 * under the model m that was read, summed over all threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;
using Common.Text;
using System.Threading;
using Common.Utils;

namespace Common.MT.WordAlignment
{
    public class ModelOneCompute
    {
        public static double Compute(IWordTranslationModel m, ITTableStorage s, IEnumerable<IModelOneSentencePair> c, Vocab vocabSrc, Vocab vocabTgt, 
            float THRESH, double smoothing, int threads)
        {
            int iNullToken = vocabTgt["[NULL]"];

            // Counts from the previous iteration must be cleared before the E-step adds new ones.
            s.ClearLambdaC();
            double logprob;
            // With one thread the E-step runs on the caller with rank 0 and stride 1, so it
            // processes every sentence.
            if (threads == 1)
            {
                logprob = EStep(m, s, c, THRESH, iNullToken, 0, 1);
            }
            else
            {
                double[] logprobs = new double[threads];
                Thread[] ths = new Thread[threads];
                for (int i = 0; i < threads; ++i)
                {
                    // A per-iteration copy, so each closure captures its own rank instead of the
                    // shared loop variable.
                    int index = i;
                    ths[i] = new Thread(delegate()
                    {
                        logprobs[index] = EStep(m, s, c, THRESH, iNullToken, index, threads);
                    });
                    ths[i].Start();
                }
                foreach (Thread t in ths)
                {
                    t.Join();
                }

                logprob = logprobs.Sum();
            }

            if (s is ITTableStorage2)
            {
                ITTableStorage2 t2s = (ITTableStorage2)s;
                t2s.ComputeNormalizedProbsFromCounts(smoothing, vocabSrc.Count);
            }
            else
            {
                // Lambda for a target word is the sum of its counts over all source words. Each
                // key is (source, target).
                foreach (Pair<int, int> pKey in s.Keys())
                {
                    s.AddToLambda(pKey.Second, s.GetC(pKey.First, pKey.Second));
                }

                s.ClearProbs();
                foreach (Pair<int, int> pKey in s.Keys())
                {
                    // The probability is (count + smoothing) / (lambda + smoothing × source
                    // vocabulary size). For example, count 2 and lambda 8 with smoothing 0 give
                    // 0.25, and with smoothing 1 over 10 source words give 3/18.
                    s.SetProb(pKey, (float)((s.GetC(pKey.First, pKey.Second) + smoothing) / (s.GetLambda(pKey.Second) + (smoothing * vocabSrc.Count))));
                }
            }

            return logprob;
        }

        /// <summary>
        /// Sentences are numbered from 1, and a thread handles sentence i only when i mod stride
        /// equals its rank. With stride 2, rank 1 takes the odd sentences and rank 0 the even ones.
        /// Because progress logging is checked after this filter, only the thread that owns
        /// multiples of 1000 logs them.
        /// </summary>
        private static double EStep(IWordTranslationModel m, ITTableStorage s, IEnumerable<IModelOneSentencePair> c, float THRESH, int iNullToken, int rank, int stride)
        {
            int i = 0;
            double logprob = 0;

            foreach (IModelOneSentencePair psample in c)
            {
                i++;
                if (i % stride != rank)
                    continue;

                if (i % 1000 == 0)
                {
                    Logger.WriteLine("Sentence {0}", i);
                    Logger.Flush();
                }

                foreach (Pair<int, int> src in psample.Source())
                {
                    // Pt is the null-word probability plus the count-weighted probability of each
                    // target word. It is the normalizer for the posterior of each alignment of f.
                    int f = src.First, e = iNullToken;
                    float Pt = m.Prob(f, e);
                    foreach (Pair<int, int> tgtcnt in psample.Target())
                    {
                        e = tgtcnt.First;
                        Pt += tgtcnt.Second * m.Prob(f, e);
                    }
                    // Weighted by the source word's count, since each line entry stands for that
                    // many occurrences.
                    logprob += src.Second * Math.Log(Pt);

                    foreach (Pair<int, int> tgtcnt in psample.Target())
                    {
                        e = tgtcnt.First;
                        float t = m.Prob(f, e);
                        // Alignments whose current probability is below THRESH contribute no
                        // count.
                        if (t < THRESH)
                        {
                            continue;
                        }
                        // Posterior share, scaled by both occurrence counts.
                        t *= src.Second * tgtcnt.Second;
                        t /= Pt;

                        s.AddToC(f, e, t);
                    }

                    // null word
                    e = iNullToken;
                    // The null word gets the source count only, because it has no target count.
                    float tnull = m.Prob(f, e);
                    if (tnull < THRESH)
                    {
                        continue;
                    }
                    tnull *= src.Second;
                    tnull /= Pt;

                    s.AddToC(f, e, tnull);
                }
            }

            return logprob;
        }
    }
}
