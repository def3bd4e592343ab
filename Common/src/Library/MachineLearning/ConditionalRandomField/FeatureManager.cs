/*
 * Interns predicate strings into indexed Predicate objects and maps state/predicate and
 * transition/predicate pairs to weight indices. During training, Observe calls record which
 * predicates occur with which states and transitions; BuildFeatureIndex then numbers all state
 * features first and transition features after, and fills lookup matrices with -1 for unseen
 * pairs. The Get methods only look up existing predicates, so lookups at tagging time never grow
 * the tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.Collections;

namespace Common.MachineLearning.ConditionalRandomField
{
    [Serializable]
    public class FeatureManager
    {
        public double FeatureCutoff { get; set; }

        /// <summary>
        /// Node and edge strings live in separate tables, so the same text can be both a node and
        /// an edge predicate with different indices.
        /// </summary>
        private Dictionary<string, Predicate> nodePredicatesMap;
        private Dictionary<string, Predicate> edgePredicatesMap;

        public IStateSpace StateSpace { get; set; }

        public List<Predicate> NodePredicates { get; internal set; }
        public List<Predicate> EdgePredicates { get; internal set; }
        public Feature[] Features { get; internal set; }
        public int NumFeatures { get { return Features.Length; } }

        /// <summary>
        /// Returns the existing predicate for a repeated string; otherwise assigns the next index
        /// in insertion order, e.g. the first new string gets 0 and the second 1.
        /// </summary>
        public Predicate EnsureNodePredicate(string value)
        {
            if (nodePredicatesMap.ContainsKey(value)) return nodePredicatesMap[value];
            Predicate pred = new Predicate() { Value = value, Index = NumNodePredicates, Type = PredicateType.Node };
            NodePredicates.Add(pred);
            nodePredicatesMap[pred.Value] = pred;
            return pred;
        }

        public Predicate EnsureEdgePredicate(string value)
        {
            if (edgePredicatesMap.ContainsKey(value)) return edgePredicatesMap[value];
            Predicate pred = new Predicate() { Value = value, Index = NumEdgePredicates, Type = PredicateType.Edge };
            EdgePredicates.Add(pred);
            edgePredicatesMap[pred.Value] = pred;
            return pred;
        }

        /// <summary>
        /// Returns null for a string never registered, which callers filter out.
        /// </summary>
        public Predicate GetNodePredicate(string value)
        {
            if (nodePredicatesMap.ContainsKey(value)) return nodePredicatesMap[value];
            return null;
        }
        public Predicate GetEdgePredicate(string value)
        {
            if (edgePredicatesMap.ContainsKey(value)) return edgePredicatesMap[value];
            return null;
        }

        public int NumNodePredicates { get { return NodePredicates.Count; } }
        public int NumEdgePredicates { get { return EdgePredicates.Count; } }

        public FeatureManager(IStateSpace stateSpace)
        {
            nodePredicatesMap = new Dictionary<string, Predicate>();
            edgePredicatesMap = new Dictionary<string, Predicate>();
            StateSpace = stateSpace;
            NodePredicates = new List<Predicate>();
            EdgePredicates = new List<Predicate>();
            FeatureCutoff = -1.0;
        }

        /// <summary>
        /// Indexed [state, node predicate index] and [transition, edge predicate index]; each entry
        /// is a feature index or -1.
        /// </summary>
        public int[,] StatePredicateFeatureIndices { get; internal set; }
        public int[,] TransitionPredicateFeatureIndices { get; internal set; }

        /// <summary>
        /// Training-only co-occurrence counters, one per state and one per transition; not
        /// serialized and cleared once the index is built.
        /// </summary>
        [NonSerialized]
        private Counter<Predicate>[] obsStatePreds;
        [NonSerialized]
        private Counter<Predicate>[] obsTransPreds;

        /// <summary>
        /// Creates the counters on first use, sized from the state space, so StateSpace must be set
        /// and state and transition indices must fall in range.
        /// </summary>
        private void EnsureFeatureSetup()
        {
            if (obsStatePreds == null)
            {
                obsStatePreds = new Counter<Predicate>[StateSpace.NumStates];
                for (int state = 0; state < obsStatePreds.Length; state++) obsStatePreds[state] = new Counter<Predicate>();
                obsTransPreds = new Counter<Predicate>[StateSpace.AllTransitions.Length];
                for (int trans = 0; trans < obsTransPreds.Length; trans++) obsTransPreds[trans] = new Counter<Predicate>();
            }
        }

        /// <summary>
        /// Registers the predicate if new and counts it against the given state.
        /// </summary>
        public void ObserveNodeFeature(string predValue, int stateIndex)
        {
            EnsureFeatureSetup();
            Predicate pred = EnsureNodePredicate(predValue);
            obsStatePreds[stateIndex].Increment(pred);
        }

        public void ObserveEdgeFeature(string predValue, int transIndex)
        {
            EnsureFeatureSetup();
            Predicate pred = EnsureEdgePredicate(predValue);
            obsTransPreds[transIndex].Increment(pred);
        }

        public int NumTransitions { get { return StateSpace.AllTransitions.Length; } }

        /// <summary>
        /// Only counter keys are read, so any pair seen at least once becomes a feature; e.g. with
        /// state 0 seeing p0 and p1 and state 1 seeing p1, features are 0:(0,p0), 1:(0,p1),
        /// 2:(1,p1), and transition features continue from 3.
        /// </summary>
        public void BuildFeatureIndex()
        {
            List<Feature> res = new List<Feature>();

            // for each state
            // for each predicate containned in that state
            // create a feature just like that

            StatePredicateFeatureIndices = Utils.MakeMatrix(StateSpace.NumStates, NumNodePredicates, -1);
            for (int stateIndex = 0; stateIndex < obsStatePreds.Length; stateIndex++)
            {
                Counter<Predicate> predsInState = obsStatePreds[stateIndex];
                foreach (Predicate pred in predsInState.Keys)
                {
                    Feature feat = new Feature() { Index = res.Count, Predicate = pred, StateOrTransition = stateIndex };
                    StatePredicateFeatureIndices[stateIndex, pred.Index] = feat.Index;
                    res.Add(feat);
                }
            }
            TransitionPredicateFeatureIndices = Utils.MakeMatrix(NumTransitions, NumEdgePredicates, -1);
            for (int transIndex = 0; transIndex < obsTransPreds.Length; transIndex++)
            {
                Counter<Predicate> predsInTrans = obsTransPreds[transIndex];
                foreach (Predicate pred in predsInTrans.Keys)
                {
                    Feature feat = new Feature() { Index = res.Count, Predicate = pred, StateOrTransition = transIndex };
                    TransitionPredicateFeatureIndices[transIndex, pred.Index] = feat.Index;
                    res.Add(feat);
                }
            }
            // Frees the counters once their contents are copied into features and matrices.
            obsTransPreds = obsStatePreds = null;
            Features = res.ToArray();
        }

    }
}
