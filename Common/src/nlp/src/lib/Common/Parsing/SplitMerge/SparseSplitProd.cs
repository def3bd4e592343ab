namespace Common.Parsing.SplitMerge
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Summary description for SparseSplitProd.
	/// </summary>
	public class SparseSplitProd : ISplitProd
	{
		/// <summary>
		/// Construct a new SparseSplitProd from a production
		/// </summary>
		/// <param name="p"></param>
		public SparseSplitProd(Production p)
		{
			// The production is copied, so later changes to the caller's object do not reach this
			// one.
			m_prod = new Production(p.ProductionID, p.ParentLabel, p.LeftChildLabel,
				p.RightChildLabel, p.Weight, p.IsTerminal);
			m_subprods = new List<SubProd>();
		}

		/// <summary>
		/// Returns the maximum parent latent variable value in the subproductions
		/// </summary>
		/// <returns></returns>
		public int MaxParent()
		{
			// After DoneAdding, the last array entry is taken to hold the largest parent index,
			// which relies on the sort order, and an empty array throws. Before that, the list is
			// scanned, giving 0 when empty.
			if(m_rgSubs != null)
				return m_rgSubs[m_rgSubs.Length - 1].iParent;

			// List - ok to enumerate while we're adding
			int iMax = 0;
			foreach(SubProd sp in m_subprods)
				if(sp.iParent > iMax)
					iMax = sp.iParent;

			return iMax;
		}

		/// <summary>
		/// Add a subproduction (parent/leftchild/rightchild/val)
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="il"></param>
		/// <param name="ir"></param>
		/// <param name="dw"></param>
		public void Add(int ip, int il, int ir, double dw)
		{
			m_subprods.Add(new SubProd(ip, il, ir, dw));
		}

		/// <summary>
		/// Add a subprod with the indices and value sent in
		/// </summary>
		/// <param name="sp"></param>
		public void Add(SubProd sp)
		{
			m_subprods.Add(sp);
		}
		
		/// <summary>
		/// Add a subproduction using BinarySearch to maintain sorted order
		/// </summary>
		/// <param name="sub"></param>
		public void SortedAdd(SubProd sub)
		{
			// The list must be sorted first. An equal entry gets the value added into it instead
			// of a duplicate being inserted.
			int i = m_subprods.BinarySearch(sub);

			if(i < 0) // bit-complement gives insertion index
			{
				m_subprods.Insert(~i, sub);
			}
			else
			{
				SubProd existing = m_subprods[i];
				existing.dVal += sub.dVal;
			}
		}

		/// <summary>
		/// Sort the subproductions.  Required for BinarySearch member function to work
		/// </summary>
		public void Sort()
		{
			m_subprods.Sort();
		}
		
		/// <summary>
		/// Enumerate the subproductions in this split production. You can't add 
		/// subproductions after this method has been called.
		/// </summary>
		public IEnumerable<SubProd> SubProds
		{
			get
			{
				// sorted order, so keep first
				if(m_rgSubs == null)
				{
					foreach(SubProd sp in m_subprods)
						yield return sp;
				}
				else
				{
					// smoothing - need to enumerate all
					if(c_bSmoothed)
					{
						int i = 0;
						// This walks the full ParentD × LeftD × RightD grid in parent, left, right
						// order. It yields a stored entry where one matches and Default elsewhere,
						// so the array must be sorted in that same order or stored entries are
						// passed over. For example, dimensions 2×1×1 yield 2 items.
						for(int ip = 0; ip < m_ParentD; ip++)
							for(int il = 0; il < m_LeftD; il++)
								for(int ir = 0; ir < m_RightD; ir++)
								{
									if(i < m_rgSubs.Length && 
										ip == m_rgSubs[i].iParent && 
										il == m_rgSubs[i].iLeft && 
										ir == m_rgSubs[i].iRight)
										yield return m_rgSubs[i++];
									else
										yield return new SubProd(ip, il, ir, m_default);
								}
					}
					else
					{
						foreach(SubProd sp in m_rgSubs)
							yield return sp;
					}
				}
			}
		}

		/// <summary>
		/// Return number of subproductions
		/// </summary>
		public int Count
		{
			get
			{
				// This counts stored entries only, not the smoothed grid.
				if (m_rgSubs == null)
					return m_subprods.Count;
				return m_rgSubs.Length;
			}
		}

		/// <summary>
		/// read-only access to the production itself
		/// </summary>
		public Production Prod
		{
			get{ return m_prod;	}
		}

		/// <summary>
		/// Default value for all unrepresented rules, if smoothing
		/// </summary>
		public double Default
		{
			get
			{
				return m_default;
			}
			set
			{
				m_default = value;
			}
		}

		/// <summary>
		/// Set the dimensions of latent variables
		/// </summary>
		/// <param name="p"></param>
		/// <param name="l"></param>
		/// <param name="r"></param>
		internal void SetDimensions(int p, int l, int r)
		{
			m_ParentD = p;
			m_LeftD = l;
			m_RightD = r;
		}

		/// <summary>
		/// Finished adding to the list of subproductions.  Convert to an efficient
		/// data structure.  Seal the production to adding any more.
		/// </summary>
		public void DoneAdding()
		{
			// The list is dropped here, so Add and SortedAdd fail afterwards, and enumeration and
			// Count read the array instead.
			m_rgSubs = m_subprods.ToArray();
			m_subprods = null;
		}

		/// <summary>
		/// The parent production
		/// </summary>
		private Production m_prod;
		/// <summary>
		/// All subproductions stored here as triples
		/// </summary>
		private List<SubProd> m_subprods;
		private SubProd[] m_rgSubs;
		
		/// <summary>
		/// Hard constant - do we want smoothed matrices?
		/// </summary>
		public static bool c_bSmoothed = false;
		/// <summary>
		/// Default value for non-existent subproduction
		/// </summary>
		private double m_default = Double.NegativeInfinity;
		/// <summary>
		/// Dimensions for smoothing
		/// </summary>
		private int m_ParentD = 1, m_LeftD = 1, m_RightD = 1;
	}
}
