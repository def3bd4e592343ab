using System.Collections.Generic;
using Common.Collections;

namespace Common.Utils
{
    /// <summary>
    /// Small helpers used all over.
    /// </summary>
    public static class Statics
    {
        public delegate U MapFunc<T, U>(T t);

        public static void Swap<T>(ref T t1, ref T t2)
        {
            T t = t1;
            t1 = t2;
            t2 = t;
        }

        public static IEnumerable<U> Map<T, U>(IEnumerable<T> e, MapFunc<T, U> f)
        {
            foreach (T t in e)
                yield return f(t);
        }

        public static string Join(this IEnumerable<string> e, string sSeparator)
        {
            return ArrayExtensions.Join(e, sSeparator);
        }
    }
}
