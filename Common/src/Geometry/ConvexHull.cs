using System;
using System.Collections.Generic;
using System.Linq;
using Common.LinearAlgebra;

namespace Common.Geometry
{
	/// <summary>
	/// Represents a convex hull in an arbitrary number of dimensions
	/// </summary>
	public class ConvexHull
	{
		/// <summary>
		/// Number of dimension in this hull
		/// </summary>
		protected int m_iDimension;
		
		/// <summary>
		/// List of points that the hull is based on
		/// </summary>
		protected List<ColumnVector<double>> m_lp;

		/// <summary>
		/// List of hyperplanes
		/// </summary>
		protected List<Hyperplane> m_lh;

		/// <summary>
		/// Keep track of how many planes refer to each point
		/// </summary>
		protected List<int> m_liRefcount;

		/// <summary>
		/// Inner class that represnts one hyperplane in the hull
		/// </summary>
		public class Hyperplane : IComparable<Hyperplane>
		{
			/// <summary>
			/// Equation of the hyperplane is Mult*(C dot p - Const) >= 0, where C dot p is the inner product of p and the coefficients
			/// </summary>
			public double Const;
			/// <summary>
			/// Sign that picks the inside: +1 or -1, and FlipHyperplane negates it. Inside means
			/// Dist is at most 1e-5, so a point on the plane counts as inside.
			/// </summary>
			public double Mult;

			/// <summary>
			/// Solved from A·C = 1, where row i of A is defining point i. Const is C·p for the
			/// first point, so in exact arithmetic it equals 1.
			/// </summary>
			public ColumnVector<double> Coeffs;

			/// <summary>
			/// Initial points that this hyperplane is based on
			/// </summary>
			public int[] Point;
			
			/// <summary>
			/// Helpers for comparing the hyperplanes so we don't add duplicats
			/// </summary>
			public int PointSum;
			/// <summary>
			/// Built from indices shifted by one so that index 0 still counts. For example, points
			/// {0,2} give PointSum 1+3=4 and PointSumSq 1+9=10.
			/// </summary>
			public int PointSumSq;
			/// <summary>
			/// Final tiebreak for CompareTo. Equal sums alone do not prove the point sets are
			/// equal.
			/// </summary>
			public int[] PointsSorted;

			/// <summary>
			/// Constructor for the first hyperplanes, which are the trivial base of two covering polygons
			/// </summary>
			public Hyperplane(List<ColumnVector<double>> lp, int iDimension, bool fNegate)
			{
				// The first iDimension points of lp form the base.
				Point = new int[iDimension];

				for (int i = 0; i < iDimension; i++)
					Point[i] = i;

				// Two planes over the same points with opposite signs enclose the flat starting
				// hull from both sides.
				Mult = fNegate ? -1 : 1;

				FinishConstructor(lp);
			}

			/// <summary>
			/// Constructor for a real hyperplane in the hull, which is defined by iDimension points
			/// </summary>
			public Hyperplane(List<ColumnVector<double>> lp, Hyperplane h, int iDimToReplace, int iNewPoint)
			{
				// Clone the indices so the source plane h keeps its own.
				this.Point = (int[])h.Point.Clone();

				int oldpoint = Point[iDimToReplace];

				Point[iDimToReplace] = iNewPoint;

				Mult = 1;

				FinishConstructor(lp);

				// Orient the plane so the point it replaced is inside. Otherwise flip the sign.
				if (!this.Inside(lp[oldpoint]))
					Mult = -1;
			}

			private void FinishConstructor(List<ColumnVector<double>> lp)
			{
				Coeffs = FindCoeffs(lp, Point);
				Const = MatrixAlgorithms.Dot(Coeffs, lp[Point[0]]);

				// Throws if any defining point lies more than 1e-3 from the computed plane.
				CheckHyperplane(lp);

				PointSum = PointSumSq = 0;
				int ii;
				
				foreach (int i in Point)
				{
					ii = i + 1;
					PointSum += ii;
					PointSumSq += ii * ii;
				}

				// Separate copy, so Point keeps its order and the index iDimToReplace still means
				// the same slot.
				PointsSorted = (int[])Point.Clone();
				Array.Sort(PointsSorted);
			}

			private void CheckHyperplane(List<ColumnVector<double>> lp)
			{
				double dist;

				foreach (int i in Point)
				{
					dist = Dist(lp[i]);
					if (Math.Abs(dist) > 1e-3)
						throw new Exception("bad hyperplane!");
				}
			}

			/// <summary>
			/// Find the coeffcients for a plane defined by Points
			/// </summary>
			private ColumnVector<double> FindCoeffs(List<ColumnVector<double>> lp, int[] Points)
			{
				int iDim = Points.Length;
				Matrix<double> A = new Matrix<double>(iDim, iDim);
				int i, j;

				for (i = 0; i < iDim; i++)
				{
					for (j = 0; j < iDim; j++)
					{
						// Uses the first iDim rows of each point as its coordinates.
						A[i, j] = lp[Points[i]][j, 0];
					}
				}

				ColumnVector<double> Coeffs = new ColumnVector<double>(iDim);
				ColumnVector<double> B = new ColumnVector<double>(iDim);
				
				for (int k = 0; k < iDim; k++)
					B[k, 0] = 1;

				LinearSolver.Solve(A, B, Coeffs);
				return Coeffs;
			}

			public void FlipHyperplane()
			{
				Mult *= -1;
			}
			
			/// <summary>
			/// Return the distance between point p and this hyperplane
			/// </summary>
			public double Dist(ColumnVector<double> p)
			{
				return Mult*(MatrixAlgorithms.Dot(Coeffs, p) - Const);
			}

			/// <summary>
			/// Returns true iff p is outside this hyperplane
			/// </summary>
			public bool Outside(ColumnVector<double> p)
			{
				double dist = Dist(p);
				// Outside and Inside overlap within 1e-5. A point on the plane is both.
				return dist >= -1e-5;
			}

			/// <summary>
			/// Returns true iff p is inside this hyperplane
			/// </summary>
			public bool Inside(ColumnVector<double> p)
			{
				double dist = Dist(p);
				return dist <= 1e-5;
			}
			
			/// <summary>
			/// Returns true iff this hyperplane is based on the same points as h
			/// </summary>
			public bool SamePoints(Hyperplane h)
			{
				return 0 == CompareTo(h);
			}

			public int CompareTo(Hyperplane other)
			{
				// Compares the cheap sums first. AddPoint sorts with this, so identical point sets
				// end up next to each other.
				int res = PointSum - other.PointSum;
				
				if (res != 0)
					return res;

				res = PointSumSq - other.PointSumSq;
				if (res != 0)
					return res;

				for (int i = 0; i < PointsSorted.Length; i++)
				{
					res = PointsSorted[i] - other.PointsSorted[i];
					if (res != 0)
						return res;
				}

				return 0;
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="iDimension"></param>
		public ConvexHull(int iDimension)
		{
			if (iDimension < 2)
				throw new Exception("dimension must be >= 2");

			m_iDimension = iDimension;

			m_lp = new List<ColumnVector<double>>();
			m_lh = new List<Hyperplane>();
			m_liRefcount = new List<int>();
		}

		/// <summary>
		/// Add a point to the convex hull
		/// </summary>
		public void AddPoint(ColumnVector<double> p)
		{
			m_lp.Add(p);
			// With fewer than m_iDimension points there are no planes and no refcounts yet.
			if (m_lp.Count < m_iDimension)
				return;

			int i;

			if (m_lp.Count == m_iDimension)
			{
				// Each base point is used by both starting planes, so each starts with a refcount
				// of 2.
				m_lh.Add(new Hyperplane(m_lp, m_iDimension, true));
				m_lh.Add(new Hyperplane(m_lp, m_iDimension, false));
				for (i = 0; i < m_iDimension; i++)
					m_liRefcount.Add(2);
				
				return;
			}

			// Slot for the new point. It only rises when an added plane uses it.
			m_liRefcount.Add(0);

			List<Hyperplane> lhNew = new List<Hyperplane>();
			List<Hyperplane> lhOld = new List<Hyperplane>();
			int iNewestPoint = m_lp.Count - 1;

			//Compute the new hyperplanes needed to add this point to the polygon
			foreach (Hyperplane h in m_lh)
				if (h.Outside(p))
				{
					lhOld.Add(h);
					
					for (i = 0; i < m_iDimension; i++)
					{
						--m_liRefcount[h.Point[i]];
						lhNew.Add(new Hyperplane(m_lp, h, i, iNewestPoint));
					}
				}

			// Nothing sees p, so it lies inside the hull. It stays in m_lp with a refcount of 0.
			if (lhNew.Count == 0) //This point must not be extreme...
				return;

			foreach (Hyperplane h in lhOld)
				m_lh.Remove(h);

			lhNew.Sort();

			for (i = 0; i < lhNew.Count; )
			{
				if (i+1 < lhNew.Count)
				{
					// A point set produced more than once came from removed planes that shared it.
					// Every copy is dropped, not just the extras.
					int t = lhNew[i].CompareTo(lhNew[i + 1]);
					if (t == 0)
					{
						while (t == 0)
						{
							i++;
							if (i + 1 >= lhNew.Count)
								break;

							t = lhNew[i].CompareTo(lhNew[i + 1]);
						}

						i++;
						continue;
					}
				}

				Hyperplane toAdd = lhNew[i++];
				//Only add this new hyperplane if we haven't already
				//replace some point in it

				int shouldAdd = 1;
				int j;
				// Reject the candidate if any old point it uses is no longer referenced by a
				// remaining plane.
				for (j = 0; j < m_iDimension; j++)
					if (iNewestPoint != toAdd.Point[j])
						if ((shouldAdd = m_liRefcount[toAdd.Point[j]]) == 0)
							break;

				if (shouldAdd != 0)
				{
					m_lh.Add(toAdd);

					for (j = 0; j < m_iDimension; j++)
						++m_liRefcount[toAdd.Point[j]];		
				}
				
			}

			//Make sure all points are inside of all planes
			foreach (ColumnVector<double> c in m_lp)
				foreach (Hyperplane h in m_lh)
					if(!h.Inside(c))
						throw new Exception("bad hyperplane!");
			
		}
	}
}
