using System;

namespace Common.Parsing
{
    // ---------------------------------------
    /// <summary> Simple class to sort an item ascending by score.</summary>
    /// <typeparam name="T">Type of the item.</typeparam>
    public class ScoredItem<T> : IComparable<ScoredItem<T>>, IEquatable<ScoredItem<T>>
    {
        /// <summary>The item, can be anything.</summary>
        public T Item;
        /// <summary>The score suggests a value/probability for sorting this item.</summary>
        public double Score;

        /// <summary>Constructor sets up all internal data.</summary>
        public ScoredItem(T item, double score)
        {
            Item = item;
            Score = score;
        }

        /// <summary>Compares this item to other.</summary>
        /// <param name="other">Another item to compare to this one.</param>
        /// <returns>-1 if this item has lower score, 1 if it has higher score</returns>
        public int CompareTo(ScoredItem<T> other) 
        {
            // Return -1 if this is less than other
            return Score.CompareTo(other.Score);
        }

        /// <summary>
        /// Equality looks only at Item while CompareTo looks only at Score, so two items with equal
        /// scores compare as 0 without being equal.
        /// </summary>
        public bool Equals(ScoredItem<T> other)
        {
            // A null Item or a null other throws NullReferenceException here.
            return Item.Equals(other.Item);
        }
    }
    // ---------------------------------------
}
