/*
 * A weight slot: its predicate, paired state or transition, and index.
 */
using System;

namespace Common.MachineLearning.ConditionalRandomField
{
    [Serializable]
	public class Feature
	{
        public Predicate Predicate { get; internal set; }
        public int StateOrTransition { get; internal set; }
        public int Index { get; internal set; }
	}
}
