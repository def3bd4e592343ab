/*
 * Tracks the smallest and largest values fed to it as a closed interval [Min, Max] over any
 * comparable type, with a flag for the state in which nothing has been added yet. Add widens the
 * interval by one value and AddRange merges another interval into it; both take the new bounds as
 * they are when this range is empty.
 */
using System;

public class Range<T> where T : IComparable<T>
{
    /// <summary>
    /// While this is true, Min and Max hold default(T) and carry no meaning, so Equals, GetHashCode
    /// and ToString check the flag first.
    /// </summary>
    private bool m_fEmpty = true;
    private T m_iMin = default(T);
    private T m_iMax = default(T);


    public Range(Range<T> r)
    {
        m_fEmpty = r.m_fEmpty;
        m_iMin = r.m_iMin;
        m_iMax = r.m_iMax;
    }

    public Range(T Min, T Max)
    {
        m_fEmpty = false;
        m_iMin = Min;
        m_iMax = Max;
    }

    public Range(T t)
    {
        m_fEmpty = false;
        m_iMax = m_iMin = t;
    }

    public Range()
    {
    }

    public void Clear()
    {
        m_iMax = m_iMin = default(T);
        m_fEmpty = true;
    }

    public bool Empty
    {
        get { return m_fEmpty; }
    }

    public T Min
    {
        get { return m_iMin; }
    }

    public T Max
    {
        get { return m_iMax; }
    }

    public void Add(T t)
    {
        // The first value sets both bounds, because comparing against default(T) would give wrong
        // bounds; adding 5, then 2, then 9 gives [2-9].
        if (Empty)
        {
            m_fEmpty = false;
            m_iMin = m_iMax = t;
            return;
        }

        if (t.CompareTo(m_iMin) < 0)
        {
            m_iMin = t;
        }

        if (t.CompareTo(m_iMax) > 0)
        {
            m_iMax = t;
        }
    }

    public void AddRange(Range<T> r)
    {
        if (r.Empty)
        {
            return;
        }

        if (Empty)
        {
            m_iMax = r.m_iMax;
            m_iMin = r.m_iMin;
            m_fEmpty = false;
            return;
        }

        if (r.m_iMin.CompareTo(m_iMin) < 0)
        {
            m_iMin = r.m_iMin;
        }

        if (r.m_iMax.CompareTo(m_iMax) > 0)
        {
            m_iMax = r.m_iMax;
        }
    }

    public override bool Equals(object obj)
    {
        if (! (obj is Range<T>))
        {
            return false;
        }

        Range<T> a = (Range<T>)obj;

        // Two empty ranges are equal whatever their stored bounds, and GetHashCode returns 0 for
        // them to match.
        if (m_fEmpty)
        {
            return a.m_fEmpty;
        }

        if (a.m_fEmpty)
        {
            return false;
        }

        return Min.Equals(a.Min) && Max.Equals(a.Max);
    }

    public override int GetHashCode()
    {
        if (m_fEmpty)
        {
            return 0;
        }

        return Min.GetHashCode() * 37 + Max.GetHashCode();
    }

    public override string ToString()
    {
        if (m_fEmpty)
        {
            return "[empty]";
        }

        return string.Format("[{0}-{1}]", m_iMin, m_iMax);
    }
}
