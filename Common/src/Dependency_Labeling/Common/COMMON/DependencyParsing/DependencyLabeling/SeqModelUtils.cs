/*
 * Decodes a label sequence by beam search over a linear model. Each beam candidate is extended
 * with every label and scored by the featurizer's dot product with the weights. The beam is then
 * pruned in three stages: by score distance from the best, by merging candidates whose recent
 * labels share a signature, and by a size cap. Candidates form back-linked chains, so the final
 * labels are read by walking from the winner.
 */
using System;
using System.Collections.Generic;

namespace Common.DependencyParsing.DependencyLabeling {
    public static class SeqModelUtils<S, I, O> {
        public static O[] BeamSearch(S sideInfo, I[] input, ISequenceFeaturizer<S, I, O> f, List<O> outputs, double[] weights, int histogram, double threshold) {
            var consumer = new DotProductConsumer(weights);
            var current = new List<Candidate>();
            var newCurrent = new List<Candidate>();
            current.Add(new Candidate());

            // The loop runs one step past the last input position. That extra step is scored, but
            // its label is not part of the returned array.
            for (int n=0; n<=input.Length; n++) {
                double best = double.NegativeInfinity;
                foreach (var item in current) {
                    foreach (O l in outputs) {
                        consumer.Score = 0;
                        var candidate = new Candidate(item, l, 0, f.ContextWidth + 1);
                        f.GenerateFeatures(sideInfo, input, candidate, n, consumer);
                        candidate.Score += consumer.Score;
                        // The running best only rises, so this early filter can let through
                        // candidates that the second pass below removes once the final best is
                        // known.
                        if (candidate.Score + threshold >= best)
                            newCurrent.Add(candidate);
                        if (candidate.Score > best)
                            best = candidate.Score;

                    }
                }

                // For example, with threshold 2 and best 5, only candidates scoring at least 3
                // survive.
                var bestV = best - threshold;
                int i = 0, j = 0;
                for (; i < newCurrent.Count; ++i)
                    if (newCurrent[i].Score >= bestV) {
                        newCurrent[j] = newCurrent[i];
                        ++j;
                    }
                newCurrent.RemoveRange(j, i - j);
                // Sorting by signature, then by descending score, puts the best candidate first in
                // each run of equal signatures.
                newCurrent.Sort((a, b) => {
                    int sig = a.Sig.CompareTo(b.Sig);
                    if (sig != 0)
                       return sig;
                    return Math.Sign(b.Score - a.Score);
                });
                // Keeps only the first candidate of each signature run, compacting the list in
                // place.
                for (i = 0, j = 0; i < newCurrent.Count; j++) {
                    newCurrent[j] = newCurrent[i];
                    ++i;
                    while (i < newCurrent.Count && newCurrent[i].Sig == newCurrent[i - 1].Sig)
                        ++i;
                }
                newCurrent.RemoveRange(j, i - j);
                newCurrent.Sort((a,b)=>Math.Sign(b.Score-a.Score));
                if (newCurrent.Count > histogram)
                    newCurrent.RemoveRange(histogram, newCurrent.Count - histogram);

                List<Candidate> tmp = current;
                current = newCurrent;
                newCurrent = tmp;
                newCurrent.Clear();
            }

            // The list was sorted by descending score, so index 0 is the highest-scoring
            // candidate.
            var winner = current[0];
            O[] ret = new O[input.Length];
            for (int i = 0; i < input.Length; ++i)
                ret[i] = winner[i];
            return ret;
        }

        public class Candidate : IOutputView<O> {
            public Candidate Prev;
            public double Score;
            public int Pos;
            public O Output;
            public int Sig;

            public Candidate() {
                Prev = null;
                Score = 0;
                Pos = -1;
                Output = default(O);
                Sig = 0;
            }

            /// <summary>
            /// Signatures cover the last ContextWidth + 1 labels, so candidates that agree on that
            /// window are treated as interchangeable.
            /// </summary>
            public Candidate (Candidate prev, O output, double scoreUpdate, int hypRecombWindow) {
                Prev = prev;
                Score = prev.Score + scoreUpdate;
                Pos = prev.Pos + 1;
                Output = output;
                Sig = ComputeSig(hypRecombWindow);
            }
            
            /// <summary>
            /// Folds the labels from this candidate backwards, including the root, into a base-37
            /// hash. A null output contributes 1.
            /// </summary>
            private int ComputeSig(int window) {
                int sig = 0;
                for (Candidate item = this; item != null && window > 0; item = item.Prev, --window)
                    sig = sig * 37 + ((object) item.Output != null ? item.Output.GetHashCode() : 1);
                return sig;
            }

            /// <summary>
            /// Walks back through the chain to the candidate at position i. It throws for positions
            /// not yet decided and returns the default for positions with no match.
            /// </summary>
            public O this[int i] {
                get {
                    if (i > Pos)
                        throw new InvalidOperationException("Can't look ahead during search time!");

                    for (Candidate item = this; item != null; item = item.Prev) {
                        if (i == item.Pos)
                            return item.Output;
                    }
                    return default(O);
                }
            }
        }
    }
}
