/*
 * Holds three public fields compared by value, field by field with each type's default equality,
 * and hashed from all three so a triple can key a dictionary.
 */
using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// Three values kept together.
    /// </summary>
    public class Triple<T, U, V>
    {
        public T First;
        public U Second;
        public V Third;

        public Triple(T first, U second, V third)
        {
            First = first;
            Second = second;
            Third = third;
        }

        public override bool Equals(object obj)
        {
            Triple<T, U, V> other = obj as Triple<T, U, V>;
            // Null, or any object that is not this exact Triple type, is unequal.
            if (other == null)
                return false;
            return EqualityComparer<T>.Default.Equals(First, other.First)
                && EqualityComparer<U>.Default.Equals(Second, other.Second)
                && EqualityComparer<V>.Default.Equals(Third, other.Third);
        }

        public override int GetHashCode()
        {
            int h1 = First == null ? 0 : First.GetHashCode();
            int h2 = Second == null ? 0 : Second.GetHashCode();
            int h3 = Third == null ? 0 : Third.GetHashCode();
            // Example: (1, 2, 3) hashes to (1 * 37 + 2) * 37 + 3 = 1446; a null field counts as 0.
            return (h1 * 37 + h2) * 37 + h3;
        }
    }
}
