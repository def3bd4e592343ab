/*
 * Adapts a Comparison<T> delegate to IComparer<T>, so APIs that require a comparer object can take
 * a lambda.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Common.Utils {
  //turns a comparison into a comparer...
  public class ComparerFromComparison<T> : IComparer<T> {
    protected Comparison<T> m_c;
    public ComparerFromComparison(Comparison<T> c) { m_c = c; }
    public int Compare(T x, T y) { return m_c(x, y); }
  }
}
