/*
 * A growable vector that returns a fixed default for every index never written. Its entries are
 * stored in a list padded up to the highest index set.
 */
using System;
using System.Collections.Generic;
using Common.Collections;

namespace Common.Parsing.SplitMerge
{
	public class SparseVector<T>
	{
		private List<T> m_list;

		private T m_default;

		private SparseVector()
		{
		}

		public SparseVector(T tdefault)
		{
			m_list = new List<T>();
			m_default = tdefault;
		}

		public T this[int i]
		{
			get
			{
				if(i >= m_list.Count)
					return m_default;
				return m_list[i];
			}
			set
			{
				// Writing index 3 into an empty vector first pads slots 0 to 2 with the default.
				while(i>=m_list.Count)
				{
					m_list.Add(m_default);
				}
				m_list[i] = value;
			}
		}

		public IEnumerable<Pair<int, T>> KeyValuePairs
		{
			get
			{
				// Entries equal to the default count as absent, even when written explicitly, and
				// Count uses the same rule.
				for(int i=0; i<m_list.Count; i++)
					if(!EqualityComparer<T>.Default.Equals(m_list[i], m_default))
						yield return new Pair<int, T>(i, m_list[i]);
			}
		}

		public T Default
		{
			get { return m_default; } 
		}

		public int Count
		{
			get
			{
				int iRet = 0;
				for(int i=0; i<m_list.Count; i++)
					if(!EqualityComparer<T>.Default.Equals(m_list[i], m_default))
						iRet++;
				return iRet;
			}
		}

	}
}
