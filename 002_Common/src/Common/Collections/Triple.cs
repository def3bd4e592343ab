using System;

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
    }
}
