/*
 * Holds two public fields compared by value, each with its type's default equality, and hashed
 * from both so a pair can key a dictionary.
 */
using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// Two values kept together.
    /// </summary>
    public class Pair<T, U>
    {
        public T First;
        public U Second;

        public Pair()
        {
        }

        public Pair(T first, U second)
        {
            First = first;
            Second = second;
        }

        public override bool Equals(object obj)
        {
            Pair<T, U> other = obj as Pair<T, U>;
            // Null, or any object that is not this exact Pair type, is unequal.
            if (other == null)
                return false;
            return EqualityComparer<T>.Default.Equals(First, other.First)
                && EqualityComparer<U>.Default.Equals(Second, other.Second);
        }

        public override int GetHashCode()
        {
            int h1 = First == null ? 0 : First.GetHashCode();
            int h2 = Second == null ? 0 : Second.GetHashCode();
            // Order matters: (1, 2) hashes to 39 while (2, 1) hashes to 75.
            return h1 * 37 + h2;
        }

        public override string ToString()
        {
            return String.Format("({0}, {1})", First, Second);
        }
    }
}
