using System;

namespace Common.Collections
{
    /// <summary>
    /// Keeps the highest value seen so far and the item that came with it.
    /// </summary>
    public class Argmax<TValue, TItem> where TValue : IComparable<TValue>
    {
        public TValue Value;
        public TItem Backtrace;
        public bool Initialized;

        /// <summary>
        /// Holds nothing until the first Update; Value and Backtrace stay default until then.
        /// </summary>
        public Argmax()
        {
        }

        public Argmax(TValue value, TItem backtrace)
        {
            Value = value;
            Backtrace = backtrace;
            Initialized = true;
        }

        /// <summary>Takes value and item when value beats the best so far; returns whether it did.</summary>
        public bool Update(TValue value, TItem backtrace)
        {
            // Ties lose, so an equal value keeps the earlier item. The first call on an
            // uninitialized instance always takes its arguments.
            if (Initialized && value.CompareTo(Value) <= 0)
                return false;
            Value = value;
            Backtrace = backtrace;
            Initialized = true;
            return true;
        }

        /// <summary>Takes the value and item of other (when it holds any) if its value beats the best so far.</summary>
        public bool Update(Argmax<TValue, TItem> other)
        {
            // A null or empty other changes nothing and returns false.
            return other != null && other.Initialized && Update(other.Value, other.Backtrace);
        }
    }
}
