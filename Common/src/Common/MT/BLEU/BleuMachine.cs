/*
 * Turns reference sentences, given as token ids, into an automaton that yields clipped BLEU match
 * counts for a hypothesis in one left-to-right pass. The constructor puts every n-gram of every
 * reference, up to order N, into one shared trie whose node ids serve as state indices and as
 * count slots. It then adds arcs from each history to the history after the next token, gives
 * states a shorter backoff history, and folds the backoff arcs into every state. ComputeFeats
 * walks those arcs and credits each n-gram an arc records until that n-gram's count budget is
 * spent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Text;
using Common.Collections;

namespace Common.MT.BLEU
{
    public class BleuMachine
    {
        public bool Debug = false;

        /// <summary>
        /// Indexed by trie node id: the largest number of times that n-gram occurs within any
        /// single reference, which caps how often a hypothesis may be credited for it.
        /// </summary>
        private int[] MaxCountVector;
        /// <summary>
        /// Mean token count of the references; ComputeFeats gives it to every hypothesis as RefLen.
        /// </summary>
        private double AverageRefLen;
        /// <summary>
        /// Slot k holds the state of trie node k-1, so GetState(-1) is slot 0.
        /// </summary>
        private List<State> States = new List<State>();
        private int N;

        // requires references of a MERT optimization set and the order of n-grams desired.
        public BleuMachine(IEnumerable<List<int>> refs, int ngramlength, IVocab v)
        {
            this.N = ngramlength;
            HashTrie ht = new HashTrie();
            Counter<int> max = new Counter<int>();
            AverageRefLen = 0;
            int numRef = 0;
            // for each sentence, hash ALL the n-grams into a trie, while also keeping track of counts 
            // for the reference length.
            foreach (List<int> refer in refs)
            {
                numRef++;
                int len = refer.Count();
                AverageRefLen += len;
                // hashcode[n-1, k] is the trie node of the n-word n-gram ending at word k; cells
                // whose n-gram would start before word 0 are not filled by the loop below.
                int[,] hashcode = new int[N, len];
                Counter<int> currmax = new Counter<int>(); // for most quickly counting the number of expected matches for each ngram.
                for (int p = 0; p < len; p++)
                {
                    int current = ht.Root;
                    for (int n = 1; n <= Math.Min(N, len - p); n++)
                    {
                        int parent = current;
                        int lastword = p + n - 1;
                        // Extends the parent's path by one word, so for "a b c" starting at p=0
                        // the nodes are a, then a b, then a b c.
                        current = ht.Add(parent, refer[lastword]);
                        hashcode[n - 1, lastword] = current;
                        GetState(current).Label = Label(refer, p, n, v);
                        currmax.Increment(current);
                    }
                }
                // Keeps the larger count per n-gram: "a" twice in one reference and once in
                // another leaves a budget of 2.
                max.CombineMax(currmax);
                // now, foreach hashcode associated with an n-length and p start position, we
                // construct the arcs of the DFA.
                for (int i = 0; i < len; i++)
                {
                    for (int np = 1; np <= N; np++)
                    {
                        // Only orders whose n-gram ending at word i starts at or after word 0.
                        if (np - 1 <= i)
                        {
                            int withi = i;
                            // The arc leaves the state holding the np-1 words ending at word i-1,
                            // or the root for unigrams.
                            int backoffstate = (np == 1 ? ht.Root : hashcode[np - 2, withi - 1]);
                            int token = refer[withi];
                            State sStart = GetState(backoffstate);
                            // Targets keep at most N-1 words of history: with N=3, reading "c"
                            // after "a b" leads to the state for "b c", not "a b c".
                            int endstate = (np == N ? hashcode[np - 2, withi] : hashcode[np - 1, withi]);
                            State sEnd = GetState(endstate);
                            if (this.Debug)
                                Console.WriteLine(" ... [{0}] x {1} -> [{2}]", sStart.Label, v[token], sEnd.Label);
                            // The first arc built for a state and token is kept, and the target's
                            // backoff is set only then.
                            if (!sStart.Trans.ContainsKey(token))
                            {
                                // The backoff of the target drops its oldest word, e.g. "b c"
                                // backs off to "c" and a unigram state to the root.
                                sEnd.Backoff = GetState(np == N ? (np <= 2 ? ht.Root : hashcode[np - 3, withi]) : (np == 1 ? ht.Root : hashcode[np - 2, withi]));
                                ArcActions actions = new ArcActions()
                                {
                                    NGrams = new int[np],
                                    Target = sEnd
                                };
                                // The arc records every order 1..np ending at word i, so one step
                                // can credit a unigram, a bigram and longer n-grams together.
                                for (int outer = 0; outer < np; outer++)
                                {
                                    actions.NGrams[outer] = hashcode[outer, withi];
                                }
                                    
                                sStart.Trans[token] = actions;
                            }
                        }
                    }
                }
            }
            AverageRefLen /= numRef;

            if (this.Debug)
            {
                Console.WriteLine("BEFORE BACKOFF COLLAPSE");
                foreach (State ss in States)
                {
                    Console.WriteLine("[{0}]", ss.Label);
                    if (ss.Backoff != null)
                        Console.WriteLine(" backoff=[{0}]", ss.Backoff.Label);
                    foreach (KeyValuePair<int, ArcActions> kvp in ss.Trans)
                    {
                        Console.WriteLine("  {0,10} -> [{1}]", v[kvp.Key], kvp.Value.Target.Label);
                    }
                    Console.WriteLine("----");
                }
            }
            // After this each state also answers the tokens its backoff chain knows, so matching
            // never has to follow backoff links at run time.
            foreach (State qqq in this.States)
                qqq.IncorporateBackoffTransitions();

            if (this.Debug)
            {
                Console.WriteLine("AFTER BACKOFF COLLAPSE");
                foreach (State ss in States)
                {
                    Console.WriteLine("[{0}]", ss.Label);
                    if (ss.Backoff != null)
                        Console.WriteLine(" backoff=[{0}]", ss.Backoff.Label);
                    foreach (KeyValuePair<int, ArcActions> kvp in ss.Trans)
                    {
                        Console.WriteLine("  {0,10} -> [{1}]", v[kvp.Key], kvp.Value.Target.Label);
                    }
                    Console.WriteLine("----");
                }
            }
            // The backoff states are collapsed, so we have a DFA for matching hypotheses.
            // As a final step, produce the dense table of maximal match counts per n-gram.
            {
                // Despite the name this finds the largest trie node id; the array is sized one
                // past it, and ids never counted stay 0.
                int maxTokenID = 0;
                foreach (int x in max.Keys)
                {
                    if (x > maxTokenID)
                        maxTokenID = x;
                }
                maxTokenID++;
                this.MaxCountVector = new int[maxTokenID];
                foreach (KeyValuePair<int, int> kvp in max)
                {
                    this.MaxCountVector[kvp.Key] = kvp.Value;
                }
            }
        }

        private string Label(List<int> li, int iStart, int iLen, IVocab v)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(v == null ? li[iStart].ToString() : v[li[iStart]]);
            for (int i = 1; i < iLen; i++)
            {
                sb.Append(' ');
                sb.Append(v == null ? li[iStart + i].ToString() : v[li[iStart + i]]);
            }
            return sb.ToString();
        }

        public BleuFeatures ComputeFeats(IEnumerable<int> e)
        {
            int nWords = 0;
            // A fresh copy per call, so the counts are clipped per hypothesis and the machine can
            // score many hypotheses.
            int[] MaxCount = (int[])this.MaxCountVector.Clone();
            BleuFeatures bf = new BleuFeatures(this.N);
            State gRootState = GetState(-1);
            State currentState = gRootState;
            foreach (int tok in e)
            {
                nWords++;
                ArcActions aa;
                // A token with no arc from this state credits nothing and restarts matching at the
                // root.
                if (!currentState.Trans.TryGetValue(tok, out aa))
                {
                    currentState = gRootState;
                }
                else
                {
                    for (int i = 0; i < aa.NGrams.Length; i++)
                    {
                        // Clipping: with reference "a b a" and N=2, hypothesis "a a a" credits "a"
                        // twice and the third "a" finds a budget of 0, giving matched unigrams 2
                        // and bigrams 0.
                        if (MaxCount[aa.NGrams[i]] != 0)
                        {
                            bf.MatchedNGrams[i]++;
                            MaxCount[aa.NGrams[i]]--;
                        }
                    }
                    currentState = aa.Target;
                }
            }

            // now, return matches.
            for (int i = 0; i < N; i++)
            {
                // Available n-grams of order i+1 are nWords-i, and 0 when the hypothesis is
                // shorter.
                bf.NGrams[i] = Math.Max(nWords - i, 0);
            }
            bf.OutLen = nWords;
            // The mean over all references, the same for every hypothesis.
            bf.RefLen = this.AverageRefLen;
            return bf;
        }

        #region States
        private State GetState(int iIndex)
        {
            // Shifts by one so the id -1 used for the root maps to slot 0; the list grows with
            // empty states up to the needed slot.
            iIndex++;
            while (this.States.Count <= iIndex)
            {
                this.States.Add(new State());
            }
            return this.States[iIndex];
        }

        private class State
        {
            internal State Backoff = null;
            internal string Label = null;

            /// <summary>
            /// Collapses the backoff first, so arcs inherited through a chain of backoffs arrive
            /// too; the state's own arcs are never replaced.
            /// </summary>
            internal void IncorporateBackoffTransitions()
            {
                if (this.Backoff == null)
                    return;
                this.Backoff.IncorporateBackoffTransitions();
                foreach (KeyValuePair<int, ArcActions> kvp in this.Backoff.Trans)
                {
                    // a transition the state already has takes precedence
                    // over the one of its backoff state.
                    if (!this.Trans.ContainsKey(kvp.Key))
                    {
                        this.Trans.Add(kvp.Key, kvp.Value);
                    }
                }
                this.Backoff = null; // so the transitions are incorporated only once
            }
            internal Dictionary<int, ArcActions> Trans = new Dictionary<int, ArcActions>();
        }

        /// <summary>
        /// The outcome of reading one token: the next state plus the trie ids of the n-grams, by
        /// order from unigram up, that end at that token.
        /// </summary>
        class ArcActions
        {
            internal State Target;
            internal int[] NGrams; // the set of n-grams!
        }
        #endregion
    }
}
