/*
 * Zips three sequences into triples, one element from each at matching positions. It throws if
 * their lengths differ.
 */
using System;
using System.Collections.Generic;

namespace Common.Utils
{
    public class TripleEnum<T, U, V>
    {
        public static IEnumerable<Collections.Triple<T, U, V>> E(IEnumerable<T> et, IEnumerable<U> eu, IEnumerable<V> ev)
        {
            IEnumerator<T> itt = et.GetEnumerator();
            IEnumerator<U> itu = eu.GetEnumerator();
            IEnumerator<V> itv = ev.GetEnumerator();

            while (itt.MoveNext())
            {
                // The check short-circuits, so a missing second element throws without advancing
                // the third enumerator. Triples already yielded stay delivered.
                if (!itu.MoveNext() || !itv.MoveNext())
                {
                    throw new Exception("mismatched number of elements.");
                }
                yield return new Collections.Triple<T, U, V>(itt.Current, itu.Current, itv.Current);
            }
            // After the first sequence ends, any leftover element in the second or third sequence
            // throws.
            if (itu.MoveNext() || itv.MoveNext())
            {
                throw new Exception("mismatched number of elements.");
            }
        }
    }
}
