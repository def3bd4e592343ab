/*
 * Builds a 3D convex hull one point at a time as a list of triangular faces that index into the
 * point list. The first three points form two triangles with opposite winding. Each later point
 * removes every face it lies outside of and proposes three faces joining it to that face's edges.
 * A per-point count of faces, lowered for removed faces and raised for added ones, decides which
 * proposals are kept. A point outside no face leaves the faces unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;

namespace Common.Geometry
{
	public class ConvexHull3D
	{
		protected List<Point3D> m_lp;
		protected List<Triangle> m_lt;
		/// <summary>
		/// Index-aligned with m_lp once three points exist: the first three start at 2 because both
		/// initial triangles use them, and each later point starts at 0.
		/// </summary>
		public List<int> m_liRefcount;

		public class Triangle
		{
			public Triple<int, int, int> t;
			public float Base;
			public Point3D Normal;

			/// <summary>
			/// The normal is scaled to unit length and Base is its dot product with lp[i], so the
			/// face plane is Normal·x = Base; swapping two corners reverses the normal, which is
			/// how (0,1,2) and (0,2,1) face opposite ways.
			/// </summary>
			public Triangle(List<Point3D> lp, int i, int j, int k)
			{
				t = new Triple<int, int, int>(i, j, k);
				Normal = Point3D.Normal(lp[i], lp[j], lp[k]);
				Normal = Normal.Scale(1f / Normal.L2Norm);
				Base = Normal.Dot(lp[i]);

				float fDotJ = Normal.Dot(lp[j]);
				float fDotK = Normal.Dot(lp[k]);
			}

			/// <summary>
			/// Points exactly on the plane count as outside here, while Inside accepts up to 1e-5
			/// beyond it.
			/// </summary>
			public bool Outside(Point3D p)
			{
				return Normal.Dot(p) - Base >= 0;
			}

			public bool Inside(Point3D p)
			{
				double dot = Normal.Dot(p) - Base;

				return dot <= 1e-5;
			}
		}

		public ConvexHull3D()
		{
			m_lp = new List<Point3D>();
			m_lt = new List<Triangle>();
			m_liRefcount = new List<int>();
		}

		public void AddPoint(Point3D p)
		{
			m_lp.Add(p);
			if (m_lp.Count < 3)
				return;

			if (m_lp.Count == 3)
			{
				m_lt.Add(new Triangle(m_lp, 0, 1, 2));
				m_lt.Add(new Triangle(m_lp, 0, 2, 1));
				m_liRefcount.Add(2);
				m_liRefcount.Add(2);
				m_liRefcount.Add(2);
				return;
			}

			m_liRefcount.Add(0);

			List<Triangle> lhNew = new List<Triangle>();
			List<Triangle> lhOld = new List<Triangle>();
			int iNewestPoint = m_lp.Count - 1;

			//Compute the new triangles needed to add this point to the polygon
			foreach (Triangle t in m_lt)
			{
				if (t.Outside(p))
				{
					lhOld.Add(t);

					// The new point is always First, so Second and Third carry the edge of the
					// removed face.
					lhNew.Add(new Triangle(m_lp, iNewestPoint, t.t.First, t.t.Second));
					lhNew.Add(new Triangle(m_lp, iNewestPoint, t.t.Second, t.t.Third));
					lhNew.Add(new Triangle(m_lp, iNewestPoint, t.t.Third, t.t.First));
					--m_liRefcount[t.t.First];
					--m_liRefcount[t.t.Second];
					--m_liRefcount[t.t.Third];
				}
			}

			if (lhNew.Count == 0) //This point must not be extreme...
				return;

			foreach (Triangle t in lhOld)
				m_lt.Remove(t);

			//Now test the new triangles for addition to the convex hull

			foreach (Triangle toAdd in lhNew)
			{
				// A proposal is kept only if both edge endpoints still have a nonzero count at
				// this moment; counts rise as earlier proposals are added, so the order of lhNew
				// affects which faces survive.
				if (m_liRefcount[toAdd.t.Second] != 0 && m_liRefcount[toAdd.t.Third] != 0)
				{
					bool fDup = false;
					// Two removed faces that share an edge propose it with Second and Third
					// swapped, so both proposals are dropped.
					foreach (Triangle x in lhNew)
					{
						//Don't add exact duplicates of triangles
						if (toAdd != x && toAdd.t.Second == x.t.Third && toAdd.t.Third == x.t.Second)
						{
							fDup = true;
							break;
						}
					}

					if (!fDup)
					{
						m_lt.Add(toAdd);

						++m_liRefcount[iNewestPoint];
						++m_liRefcount[toAdd.t.Second];
						++m_liRefcount[toAdd.t.Third];
					}
				}
			}
		}

		private IEnumerable<Pair<int, int>> VisiblePairs(Triangle t)
		{
			yield return new Pair<int, int>(t.t.First, t.t.Second);
			yield return new Pair<int, int>(t.t.Second, t.t.Third);
			yield return new Pair<int, int>(t.t.Third, t.t.First);
		}
	}
}
