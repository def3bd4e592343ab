/*
 * Orders enumerators by their current elements, using a wrapped element comparer.
 */
using System.Collections;
using System.Collections.Generic;

namespace Common.Utils
{
  public class EnumComparerAdaptor<U> : IComparer<IEnumerator<U>>
  {
    protected IComparer<U> m_comp;
    protected int m_iSign;
    public EnumComparerAdaptor(IComparer<U> comp)
    {
      m_comp = comp;
      m_iSign = 1;
    }
    public EnumComparerAdaptor(IComparer<U> comp, int sign)
    {
      m_comp = comp;
      m_iSign = sign;
    }

    public int Compare(System.Collections.Generic.IEnumerator<U> x, System.Collections.Generic.IEnumerator<U> y)
    {
      // Both enumerators must already be positioned on an element. A sign of -1 reverses the
      // order, so a wrapped result of 3 becomes -3.
      return m_iSign * m_comp.Compare(x.Current, y.Current);
    }
  }
}
