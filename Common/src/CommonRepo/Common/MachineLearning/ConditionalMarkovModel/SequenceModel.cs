/*
 * Tags a token sequence with a conditional Markov model held in SequenceModelData, using a pruned
 * beam search. Search walks the tokens left to right and extends each surviving Candidate by every
 * label allowed for the next token, using locally normalized emission-plus-transition scores. It
 * prunes by a score threshold and a histogram size, and chains candidates that share a Markov
 * state through Recomb. Apply backtraces the best final candidate into label strings.
 * ApplyToLattice turns the final beam, recombinations included, into a SearchGraph sorted by
 * position, so its Viterbi, forward, backward and posterior passes each need one sweep over the
 * node list.
 */
namespace Common.MachineLearning.ConditionalMarkovModel
{
    using Common.Collections;
    using Common.Numeric;
    using Common.Tagging;
    using System;
    using System.Linq;
    using System.Collections.Generic;

    public partial class SequenceModel
    {
        #region Members
        /// <summary>
        /// ConditionalMarkovModel dataLayer
        /// </summary>
        private SequenceModelData _data = null;

        /// <summary>
        /// LogAddTable
        /// </summary>
        LogAddTable _logAddTable = null;
        #endregion

        /// <summary>
        /// Helper delegates
        /// </summary>
        public delegate string FeatureExtractor(String s);
        /// <summary>
        /// Search calls it with the left-tag array filled by ExtractPrevTags and LeftTagContext as
        /// the middle index, or with null and -1 when no left tags are used.
        /// </summary>
        public delegate List<string> RichFeatureExtractor(Common.Tagging.TokenSequence ts, int iPos, String[] rgsLocalTags, int iTagMiddle);

        #region Constructors
        /// <summary>
        /// Each constructor sets exactly one of these two fields. Search takes a rich-feature path
        /// whenever _richFeatures is non-null, and otherwise calls _features.
        /// </summary>
        private FeatureExtractor _features;
        private RichFeatureExtractor _richFeatures;


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="modelData"></param>
        public SequenceModel(SequenceModelData modelData, FeatureExtractor fe )
        {
            _data = modelData;
            _logAddTable = new LogAddTable();
            _features = fe;
        }

        public SequenceModel(SequenceModelData modelData, RichFeatureExtractor fe)
        {
            _data = modelData;
            _logAddTable = new LogAddTable();
            _richFeatures = fe;
        }

        /// <summary>
        /// Resolves each feature string against FeatureVocab. Pairs whose index comes back as -1
        /// are dropped so they never offset into Params; the second item is the value multiplied
        /// into the weight.
        /// </summary>
        List<Pair<int, double>> ParseFeatureList(IEnumerable<string> features)
        {
            var l = new List<Pair<int, double>>();
            foreach (var f in features)
            {
                var v = Helpers.ParseFeature(f, _data.FeatureVocab, true);
                if (v.First != -1)
                {
                    l.Add(v);
                }
            }

            return l;
        }
        #endregion

        /// <summary>
        /// The search process
        /// </summary>
        /// <param name="inputs"></param>
        /// <param name="maxHistogramLength"></param>
        /// <param name="threshold"></param>
        /// <returns></returns>
        public String[] Apply(String[] inputs, int maxHistogramLength, double threshold, out double maxScore)
        {
            // Run search algorithm
            List<Candidate> beam = Search(inputs, maxHistogramLength, threshold);         

            // First candidate should have highest score
            maxScore = beam[0].Score;

            // Extract best path
            return ExtractBest(beam);
        }

        /************************************/
        /* Public methods and related types */
        /************************************/
        #region Public Methods

        /// <summary>
        /// Representation of a node in a search graph
        /// </summary>
        public class Node
        {
            /// <summary>
            /// ID stays -1 until ApplyToLattice sorts the graph and numbers the nodes. Position is
            /// the token index, or -1 for the start node.
            /// </summary>
            public int ID;
            public int Position;
            public string Tag;
            /// <summary>
            /// Added to this node's Viterbi and forward scores and to its predecessors' backward
            /// scores. AddToGraph does not set it, so it stays 0 there.
            /// </summary>
            public double Emission;
            public bool Initial, Final;
            /// <summary>
            /// Each edge stores the neighbor node and the step score, with the same weight recorded
            /// at both ends.
            /// </summary>
            public List<KeyValuePair<Node, double>> Outgoing;
            public List<KeyValuePair<Node, double>> Incoming;

            public double Em2;
            public double Fwd, Bwd, Post;

            /// <summary>
            /// Best path score ending at this node, and the predecessor that gave it; null for
            /// nodes without incoming edges.
            /// </summary>
            public double Vit;
            public Node VitBackrace;

            public override string ToString()
            {
                return String.Format("({0}@{1}) {2}/{3:0.000}", ID, Position, Tag, Vit);
            }
        }

        /// <summary>
        /// Representation of a search graph
        /// </summary>
        public class SearchGraph
        {
            /// <summary>
            /// Must list every predecessor before its successors, because the score passes read it
            /// front to back and ComputeBwd reads it back to front.
            /// </summary>
            public List<Node> Nodes;
            public List<Node> InitialNodes;
            public List<Node> FinalNodes;

            #region Methods
            /// <summary>
            /// Fills Vit for every node in list order, then follows VitBackrace from the best final
            /// node. It returns that node's score and, through l, the path from the first token to
            /// the last.
            /// </summary>
            public double RecomputeViterbi(out List<Node> l)
            {
                foreach (var n in Nodes)
                {
                    // Nodes with no incoming edges, such as the start node, start from their own
                    // emission.
                    if (n.Incoming.Count() == 0)
                    {
                        n.Vit = n.Emission;
                        n.VitBackrace = null;
                    }
                    else
                    {
                        var max = new Argmax<double, Node>();
                        foreach (var edge in n.Incoming)
                        {
                            // Argmax keeps the highest predecessor score plus edge weight,
                            // together with the predecessor that gave it.
                            max.Update(edge.Key.Vit + edge.Value, edge.Key);
                        }
                        n.Vit = max.Value + n.Emission;
                        n.VitBackrace = max.Backtrace;
                    }
                }

                Argmax<double, Node> maxEnd = new Argmax<double, Node>();
                foreach (var t in FinalNodes)
                {
                    maxEnd.Update(t.Vit, t);
                }

                l = new List<Node>();
                // The loop stops at the start node, whose Position is -1, so l holds one node per
                // token and excludes the start node.
                for (var n = maxEnd.Backtrace; n.Position >= 0; n = n.VitBackrace)
                {
                    l.Add(n);
                }
                l.Reverse();
                return maxEnd.Value;
            }

            /// <summary>
            /// Compute the forward scores for each node
            /// </summary>
            public double ComputeFwd( double mu = 1.0)
            {
                // mu scales both emissions and edge weights; 1.0 uses the scores unchanged.
                foreach (var n in Nodes)
                {
                    n.Fwd = n.Emission * mu;
                    if (n.Incoming.Count() > 0)
                    {
                        // SoftMax merges the incoming predecessor-plus-edge scores, and the result
                        // is added to the node's own scaled emission.
                        n.Fwd += n.Incoming.Select(edge => edge.Key.Fwd + (edge.Value * mu)).ToArray().SoftMax();
                    }
                }                
                // Merging the final nodes' scores gives the log normalizer that ComputePost
                // subtracts.
                return FinalNodes.Select(n => n.Fwd).ToArray().SoftMax();
            }

            /// <summary>
            /// Compute the backward scores for each node
            /// </summary>
            public void ComputeBwd( double mu = 1.0)
            {
                // Runs from the last node back to the first, so every successor's Bwd is ready
                // before it is read.
                for (int iNode = Nodes.Count; iNode > 0; iNode--)
                {
                    Node n = Nodes[iNode - 1];
                    // Nodes without outgoing edges, which are the final nodes, keep 0.
                    n.Bwd = 0;
                    if (n.Outgoing.Count() > 0)
                    {
                        // Each successor's emission is counted here because Fwd already counts a
                        // node's own emission, so Fwd + Bwd includes each emission on a path once.
                        n.Bwd += n.Outgoing.Select(edge => edge.Key.Bwd + (edge.Key.Emission + edge.Value) * mu).ToArray().SoftMax();
                    }
                }
            }

            /// <summary>
            /// Compute the posterior distributions of tokens
            /// </summary>
            public double ComputePost( double mu = 1.0)
            {
                // One run of the forward pass computes the log-normalizer (lambda function)
                var Zlog = ComputeFwd( mu );
                // Bwd does not read Fwd; this call order matters only for obtaining Zlog.
                ComputeBwd( mu );

                // Posteriors
                foreach (var n in Nodes)
                {
                    // With both passes in log space, for example Fwd -2, Bwd -1 and Zlog -2.5 give
                    // Post = exp(-0.5), about 0.61.
                    n.Post = Math.Exp(n.Fwd + n.Bwd - Zlog);
                }
                return Zlog;
            }
            #endregion
        }
        #endregion

        #region Applications

        /// <summary>
        /// Transform a search into a (normalized) finite-state automaton
        /// </summary>
        /// <param name="inputs"></param>
        /// <param name="maxHistogramLength"></param>
        /// <param name="threshold"></param>
        /// <returns></returns>
        public SearchGraph ApplyToLattice(String[] inputs, int maxHistogramLength, double threshold)
        {
            // run search algorithm
            List<Candidate> beam = Search(inputs, maxHistogramLength, threshold);

            // Create lattice
            SearchGraph g = new SearchGraph();
            // The lists start empty; AddToGraph fills Nodes and the loop below fills FinalNodes.
            g.Nodes = new List<Node>();
            g.InitialNodes = new List<Node>();
            g.FinalNodes = new List<Node>();
            // Maps each search candidate to its node, so a candidate reached through several paths
            // becomes a single node.
            Dictionary<Candidate, Node> nodeMap = new Dictionary<Candidate, Node>();

            // Traverse final candidates
            foreach (var c in beam)
            {
                // Every candidate left in the beam ends at the last token. Its backpointer chain
                // steps back one position at a time to the start candidate at -1.
                g.FinalNodes.Add(AddToGraph(g, c, nodeMap, true, inputs.Length - 1));
            }

            // Sort the nodes
            g.Nodes.Sort((x, y) =>
            {
                // Orders by Position first, which puts predecessors before successors as the score
                // passes need. Within a position, it orders by Vit from highest to lowest.
                var cSame = x.Position - y.Position;
                if (cSame != 0)
                {
                    return cSame;
                }
                return Math.Sign(y.Vit - x.Vit);
            });

            // Number nodes, collect initial nodes
            int iNode = 0;
            foreach (var n in g.Nodes)
            {
                n.ID = iNode++;
            }
            // Only the start candidate has no backpointer, so this collects the node at Position
            // -1.
            g.InitialNodes = g.Nodes.Where(n => n.Initial).ToList();
            return g;
        }

        /// <summary>
        /// Helper method to transform a search histogram into a finite-state automaton
        /// </summary>
        /// <param name="g"></param>
        /// <param name="c"></param>
        /// <param name="d"></param>
        /// <param name="final"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        Node AddToGraph(SearchGraph g, Candidate c, Dictionary<Candidate, Node> d, bool final, int pos)
        {
            Node n = null;

            // Memoized?
            if (d.TryGetValue(c, out n))
            {
                // The candidate was already built from another path, so its node and edges are
                // reused rather than added twice.
                return n;
            }

            // Otherwise, create fresh
            n = new Node()
            {
                Final = final,
                Initial = (c.Backpointer == null),
                Position = pos,
                ID = -1,
                Vit = c.Score,
                Tag = this._data.TargetVocab[c.Outcome],
                Incoming = new List<KeyValuePair<Node, double>>(),
                Outgoing = new List<KeyValuePair<Node, double>>()
            };

            // Registered in the map before recursing, so later lookups of this candidate find this
            // node.
            g.Nodes.Add(n);
            d[c] = n;

            // Traverse backpointer candidates
            for (Candidate b = c; b != null; b = b.Recomb)
            {
                if (b.Backpointer != null)
                {
                    var bb = AddToGraph(g, b.Backpointer, d, false, pos - 1);
                    // The edge carries the score this step added; for example, a candidate at -3.5
                    // with a backpointer at -1.2 gives -2.3. With zero emissions, summing edge
                    // weights from the start node's 0 gives back each candidate's Score.
                    var diff = b.Score - b.Backpointer.Score;

                    n.Incoming.Add(new KeyValuePair<Node, double>(bb, diff));
                    bb.Outgoing.Add(new KeyValuePair<Node, double>(n, diff));
                }
            }
            return n;
        }
        #endregion 
        
        /************************************/
        /* Private methods and types        */
        /************************************/

        /// <summary>
        /// search representation
        /// </summary>
        public class Candidate
        {
            /// <summary>
            /// The last Order-1 labels, most recent at the end; the start candidate fills every
            /// slot with Outcomes.
            /// </summary>
            public int[] InclusiveContext;
            public int Outcome;
            /// <summary>
            /// Index of the transition feature for this context. Search reads it from Params at
            /// MarkovFeature + outcome * TotalFeatures.
            /// </summary>
            public int MarkovFeature;

            public Candidate Backpointer;
            /// <summary>
            /// Singly linked list of other candidates kept in the same Markov state at the same
            /// position. AddToGraph reads it; the best-path backtrace ignores it.
            /// </summary>
            public Candidate Recomb;
            /// <summary>
            /// Running sum of the normalized step scores, starting from the start candidate's 0.
            /// </summary>
            public double Score;
          

            /// <summary>
            /// Default constructor
            /// </summary>
            public Candidate()
            {

            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="order"></param>
            /// <param name="outcomes"></param>
            /// <param name="features"></param>
            public Candidate(int order, int outcomes, int features)
            {
                // Markov states under order 2
                InclusiveContext = new int[order - 1];
                // Order 3 gives two slots, both set to Outcomes, one past the last real label id;
                // Order 1 gives none.
                for (int i = 0; i < InclusiveContext.Length; i++)
                {
                    InclusiveContext[i] = outcomes;
                }

                // Outcome == Outcomes marks the start candidate, and ExtractBest stops its
                // backtrace on it.
                Outcome = outcomes;
                MarkovFeature = Helpers.ComputeMarkovFeat(InclusiveContext, outcomes, features);
                Backpointer = null;
                Score = 0.0;
            }
        }

        /// <summary>
        /// A candidate without the ability to reconstruct the candidate path
        /// </summary>
        public class LightCandidate : IComparable<LightCandidate>
        {
            public Candidate Backpointer;
            public double Score;
            public int Outcome;

            /// <summary>
            /// Orders by Score for the PriorityQueue; Math.Sign keeps the result in -1..1 without
            /// casting the double difference.
            /// </summary>
            public int CompareTo(LightCandidate other)
            {
                return Math.Sign(Score - other.Score);
            }
        }

        /// <summary>
        /// Fills neighboringTags[0..iLeftTagContext-1] with the labels of cand and its ancestors,
        /// nearest at the right end. For example, with 2 slots and cand B whose backpointer is A,
        /// slot 1 gets B and slot 0 gets A.
        /// </summary>
        private void ExtractPrevTags(Candidate cand, int iLeftTagContext, string[] neighboringTags)
        {
            for (int i = 1; i <= iLeftTagContext; i++)
            {
                // Once the backpointer chain runs out, the remaining leftmost slots get "<s>".
                neighboringTags[iLeftTagContext - i] = (cand != null) ? this._data.TargetVocab[cand.Outcome] : "<s>";
                if (cand != null)
                    cand = cand.Backpointer;
            }
        }

        /// <summary>
        /// When set, the per-step log normalizer is skipped, so candidate scores are raw sums of
        /// weights.
        /// </summary>
        public bool SkipNormalization;

        /// <summary>
        /// Conduct search
        /// </summary>
        /// <param name="inputs"></param>
        /// <param name="maxHistogramLength"></param>
        /// <param name="threshold"></param>
        /// <returns></returns>
        private List<Candidate> Search(String[] inputs, int maxHistogramLength, double threshold)
        {
            // prev holds the surviving candidates after each token; next holds scored extensions
            // waiting to be pruned.
            List<Candidate> prev = new List<Candidate>();
            PriorityQueue<LightCandidate> next = new PriorityQueue<LightCandidate>();

            // Special, "null" candidate
            Candidate start = new Candidate(_data.Order, _data.Outcomes, _data.EmitFeatures);
            // Every path begins at the start candidate, with score 0.
            prev.Add(start);
            double lambda, numMax;
            int iMarkovState;
            Candidate toAdd;
            // Bookkeeping for histogram
            int marker = prev[0].MarkovFeature + 1;
            int[] rgiMarkedforAdd = new int[marker];
            // Scratch rows of length Outcomes, reused for every token, so a word's allowed label
            // list must not exceed Outcomes entries.
            double[] numScratch = new double[_data.Outcomes];
            double[] numParamsTemp = new double[_data.Outcomes];
            // Holds each new Markov context while it is built, before it is copied into a
            // Candidate.
            int[] riMarkovStateTemp = new int[_data.Order - 1];

            string[] rgsLocal = null;
            // The left and right tag context sizes come from the static
            // CmmPosTagger.s_RichFeatureExtractor, so every SequenceModel instance shares them.
            if (CmmPosTagger.s_RichFeatureExtractor != null)
                rgsLocal = new string[CmmPosTagger.s_RichFeatureExtractor.LeftTagContext + CmmPosTagger.s_RichFeatureExtractor.RightTagContext + 1];

            // Consume tokens
            for (int iPos = 0; iPos < inputs.Length; iPos++)
            {
                // Position plus one, so the zeros the marker array starts with never match a real
                // position.
                int markovKey = iPos + 1;

                // Lookup outcomes & attached probabilities
                int[] outcomes;
                double[] priorCache = null;
                // Known words use their own label list and, unless the model skips it, their
                // stored emission scores. Unknown words get RareInputOutcomes and no cache.
                int iToken = _data.InputVocab.Lookup(inputs[iPos]);
                if (iToken != _data.InputVocab.Unk)
                {
                    outcomes = _data.InputOutcomes[iToken];
                    if (!_data.SkipOutcomeCache)
                        priorCache = _data.InputOutcomeCache[iToken];
                }
                else
                {
                    outcomes = _data.RareInputOutcomes;
                }

                // Measure emission for active outcomes
                if (_richFeatures != null && CmmPosTagger.s_RichFeatureExtractor.LeftTagContext > 0)
                {
                    priorCache = numParamsTemp;
                    foreach (var cand in prev)
                    {
                        ExtractPrevTags(cand, CmmPosTagger.s_RichFeatureExtractor.LeftTagContext, rgsLocal);
                        // Every '=' inside a returned feature is replaced by _EQ_ before
                        // ParseFeatureList resolves it.
                        string[] f1 = _richFeatures(new TokenSequence(inputs), iPos, rgsLocal, CmmPosTagger.s_RichFeatureExtractor.LeftTagContext).Select(f => f.Replace("=", "_EQ_")).ToArray();                        
                        var featList = ParseFeatureList(f1);

                        // We can dot the parameters against the feature vector or
                        // look up cached computations.
                        for (var di = 0; di < outcomes.Length; di++)
                        {
                            var outcome = outcomes[di];

                            // Param ID is an offset in the parameter vector, in which features are interleaved (for cache friendliness)
                            var interleaveSpread = outcome * _data.TotalFeatures;
                            double scoreSum = 0.0;
                            for (var fi = 0; fi < featList.Count; fi++)
                            {
                                // The weight for feature f under a label sits at f + outcome *
                                // TotalFeatures. For example, TotalFeatures 1000, outcome 3 and
                                // feature 17 read Params[3017], which is multiplied by the
                                // feature's value.
                                scoreSum += _data.Params[featList[fi].First + interleaveSpread] * featList[fi].Second;
                            }
                            priorCache[di] = scoreSum;
                        }

                        for (var i = 0; i < outcomes.Length; i++)
                        {
                            var outcome = outcomes[i];
                            // Adds the transition weight for moving from this candidate's Markov
                            // state to the label, read from the same per-label block.
                            numScratch[i] = priorCache[i] + _data.Params[cand.MarkovFeature + outcome * _data.TotalFeatures];
                        }
                        // Subtracting the LogAdd of all this word's scores normalizes the step
                        // scores over its allowed labels.
                        lambda = SkipNormalization ? 0.0 : _logAddTable.LogAdd(numScratch, outcomes.Length);
                        // Visit each candidate
                        for (int i = 0; i < outcomes.Length; i++)
                        {
                            var outcome = outcomes[i];
                            var score = numScratch[i] - lambda + cand.Score;

                            // Add the first candidate always, others only when they are
                            // within the threshold of the top candidate
                            if (next.Count == 0 ||
                                (score + threshold >= next.Top.Score))
                            {
                                // Only the backpointer, score and label are stored; the Markov
                                // state is built later, and only for survivors.
                                next.Enqueue(new LightCandidate()
                                {
                                    Backpointer = cand,
                                    Score = score,
                                    Outcome = outcome
                                });
                            }
                        }
                    }
                }
                else
                {


                    // Without a stored cache, emission scores are computed once from this token's
                    // features and shared by every previous candidate.
                    if (priorCache == null)
                    {
                        priorCache = numParamsTemp;

                        string[] f1;
                        // A rich extractor with no left tag context is called with null tags and
                        // -1.
                        if (_richFeatures != null)
                            f1 = _richFeatures(new TokenSequence(inputs), iPos, null, -1).Select(f => f.Replace("=", "_EQ_")).ToArray();
                        else
                        {
                            var feats = _features(inputs[iPos]);
                            // The plain extractor returns a single tab-separated string of
                            // features.
                            f1 = feats.Split('\t');
                        }
                        var featList = ParseFeatureList(f1);
                        // We can dot the parameters against the feature vector or
                        // look up cached computations.
                        for (var di = 0; di < outcomes.Length; di++)
                        {
                            var outcome = outcomes[di];

                            // Param ID is an offset in the parameter vector, in which features are interleaved (for cache friendliness)
                            var interleaveSpread = outcome * _data.TotalFeatures;
                            double scoreSum = 0.0;
                            for (var fi = 0; fi < featList.Count; fi++)
                            {
                                scoreSum += _data.Params[featList[fi].First + interleaveSpread] * featList[fi].Second;
                            }
                            priorCache[di] = scoreSum;
                        }
                    }
                
                    // Expand candidates
                    foreach (var cand in prev)
                    {
                        for (var i = 0; i < outcomes.Length; i++)
                        {
                            var outcome = outcomes[i];
                            // Same emission-plus-transition sum as the rich path, but with the
                            // emissions shared across candidates.
                            numScratch[i] = priorCache[i] + _data.Params[cand.MarkovFeature + outcome * _data.TotalFeatures];
                        }
                        lambda = SkipNormalization ? 0.0 : _logAddTable.LogAdd(numScratch, outcomes.Length);

                        // Visit each candidate
                        for (int i = 0; i < outcomes.Length; i++)
                        {
                            var outcome = outcomes[i];
                            var score = numScratch[i] - lambda + cand.Score;

                            // Add the first candidate always, others only when they are
                            // within the threshold of the top candidate
                            if (next.Count == 0 ||
                                (score + threshold >= next.Top.Score))
                            {
                                next.Enqueue(new LightCandidate()
                                {
                                    Backpointer = cand,
                                    Score = score,
                                    Outcome = outcome
                                });
                            }
                        }
                    }
                }

                // Process and keep under histogram limit
                prev.Clear();

                // numMax tracks the best kept score at this position, and a candidate is kept only
                // if it is within threshold of it. For example, threshold 5 and numMax -2 keep -6
                // but drop -8.
                numMax = double.NegativeInfinity;
                // The histogram limit counts distinct Markov states only, because recombined
                // candidates do not add to prev.Count.
                while (prev.Count < maxHistogramLength && next.Count > 0)
                {
                    // Take top candidate
                    var ext = next.Dequeue();

                    // Extend markov state, find its index
                    if (ext.Score + threshold >= numMax)
                    {
                        if (ext.Score > numMax)
                        {
                            numMax = ext.Score;
                        }

                        // Shifts the context left by one and appends the new label; for example,
                        // Order 3 with context [a, b] and label c gives [b, c].
                        if (_data.Order > 1)
                        {
                            for (var i = 0; i < this._data.Order - 2; i++)
                            {
                                riMarkovStateTemp[i] = ext.Backpointer.InclusiveContext[i + 1];
                            }
                            riMarkovStateTemp[this._data.Order - 2] = ext.Outcome;
                        }
                        // For Order 1 the context is empty, so the same arguments are passed each
                        // time and every candidate lands in one state.
                        iMarkovState = Helpers.ComputeMarkovFeat(riMarkovStateTemp, this._data.Outcomes, _data.EmitFeatures);

                        // The context array is cloned because riMarkovStateTemp is reused for the
                        // next candidate.
                        toAdd = new Candidate()
                        {
                            Backpointer = ext.Backpointer,
                            InclusiveContext = (int[])riMarkovStateTemp.Clone(),
                            MarkovFeature = iMarkovState,
                            Outcome = ext.Outcome,
                            Score = ext.Score
                        };

                        // Candidate exists, attach recombination
                        if (rgiMarkedforAdd[iMarkovState] == markovKey)
                        {
                            // A candidate with this state was already kept at this position. The
                            // new one is linked right after it in its Recomb list and does not
                            // take a beam slot.
                            var replacee = prev.Where(x => x.MarkovFeature == iMarkovState).First();
                            toAdd.Recomb = replacee.Recomb;
                            replacee.Recomb = toAdd;
                        }
                        // Candidate is new, add to histogram
                        else
                        {
                            // First arrival of this state at this position: mark it and give it a
                            // beam slot.
                            rgiMarkedforAdd[iMarkovState] = markovKey;
                            prev.Add(toAdd);
                        }
                    }
                }

                // Clear active priority queue
                next.Clear();
            }

            // With no tokens, this list holds only the start candidate.
            return prev;
        }

        /// <summary>
        /// Backtrace the solution in the histogram
        /// </summary>
        /// <param name="prev"></param>
        /// <returns></returns>
        private String[] ExtractBest(List<Candidate> prev)
        {
            Stack<int> stack = new Stack<int>();
            // Walks back from the first beam entry to the start candidate, pushing labels from
            // last to first. For example, start→A→B pushes B then A, and popping yields A, B.
            for (var c = prev[0]; c.Outcome != _data.Outcomes; c = c.Backpointer)
            {
                stack.Push(c.Outcome);
            }

            List<String> ret = new List<string>(stack.Count);
            while (stack.Count > 0)
            {
                // Popping the stack restores left-to-right order; with no tokens, the result is an
                // empty array.
                ret.Add(_data.TargetVocab[stack.Pop()]);
            }
            return ret.ToArray();
        }
    }
}
