using System;
using System.Collections.Generic;
using System.Linq;
using Common.Numeric;

namespace Common.Optimization
{
	/// <summary>
	/// Downhill simplex optimization.  Requires only a function evaluation; no derivatives.
	/// </summary>
	public class DownhillSimplex : IOptimizer
	{
		const double TINY = 1e-10;
		
		/// <summary>
		/// The fractional convergence tolerance to be achieved by Minimize.  
		/// </summary>
		public static double Tolerance = .001;

		/// <summary>
		/// Maximum number of iterations that Minimize will carry out.  Default: Int32.MaxValue = 2^31-1 = 2147483647.
		/// </summary>
		public static double MaxNumIterations = Int32.MaxValue;

		/// <summary>
		/// Minimum number of dimensions fed to Minimize.  A dimensionality of only 2 is
		/// <a href="http://www.emis.de/journals/SIAM/A2/A2006/466935.pdf">weird</a>.
		/// </summary>
		public static int MinNumDimensions = 3;

		public DownhillSimplex()
		{
		}

		#region IOptimizer Members

		/// <summary>
		/// Builds n+1 vertices: pStart, plus one per axis ii offset along that axis only. pStep is
		/// the unit vector on ii with the previous axis reset to 0, scaled by dScale.
		/// </summary>
		public PointValue Minimize(Point pStart, double dScale, IFunction f)
		{
			Simplex simplexStart = new Simplex();
			simplexStart.Add(pStart);
			Point pStep = new Point();
			int ii;
			foreach (double d in pStart)
				pStep.Add(0.0);
			for (ii = 0; ii < pStart.Count; ii++)
			{
				pStep[ii] = 1.0;
				if(ii > 0)
					pStep[ii - 1] = 0.0;
				Point pStartConstruction = new Point(pStart);
				pStartConstruction.AffineUpdate(1.0, pStep, dScale, 0.0);
				simplexStart.Add(pStartConstruction);
			}
			return Minimize(simplexStart, f);
		}

		public PointValue Minimize(Point pStart, Point pSteps, IFunction f)
		{
			Simplex simplexStart = new Simplex();
			simplexStart.Add(pStart);
			Point pStep = new Point();
			int ii;
			foreach (double d in pStart)
				pStep.Add(0.0);
			for (ii = 0; ii < pStart.Count; ii++)
			{
				pStep[ii] = pSteps[ii];
				if (ii > 0)
					pStep[ii - 1] = 0.0;
				Point pStartConstruction = new Point(pStart);
				pStartConstruction.AffineUpdate(1.0, pStep, 1.0, 0.0);
				simplexStart.Add(pStartConstruction);
			}
			return Minimize(simplexStart, f);
		}

		public PointValue Minimize(Point pStart, double dScale, double dNullStep, IFunction f)
		{
			Simplex simplexStart = new Simplex();
			simplexStart.Add(pStart);
			Point pStep = new Point();
			int ii;
			foreach (double d in pStart)
				pStep.Add(0.0);
			for (ii = 0; ii < pStart.Count; ii++)
			{
				// The offset scales with the coordinate itself, so x=4 with dScale 0.1 moves by
				// 0.4. Coordinates within Tolerance of zero use dNullStep instead, since a
				// relative step there would be near nothing.
				pStep[ii] = Math.Abs(pStart[ii]) >= DownhillSimplex.Tolerance ? pStart[ii] : dNullStep;
				if (ii > 0)
					pStep[ii - 1] = 0.0;
				Point pStartConstruction = new Point(pStart);
				pStartConstruction.AffineUpdate(1.0, pStep, dScale, 0.0);
				simplexStart.Add(pStartConstruction);
			}
			return Minimize(simplexStart, f);
		}
		
		/// <summary>
		/// Downhill simplex minimization: quick and dirty; no derivatives needed.
		/// </summary>
		/// <param name="simplexStart">Initial simplex list of Points</param>
		/// <param name="f">IFunction that need only support Evaluate(), not EvaluateGradient()</param>
		/// <returns>The best point found</returns>
		public PointValue Minimize(Simplex simplexStart, IFunction f)
		{
			if (!simplexStart.WellFormed)
				throw new Exception("Ill-formed simplex");

			if (simplexStart.Count < DownhillSimplex.MinNumDimensions)
				throw new Exception("Not really worth running downhill simplex on a problem of <3 dimensions.");


			List<PointValue> lManyY = new List<PointValue>(simplexStart.Count);
			// Sum of all vertices, kept current by each move so reflections need no fresh
			// centroid.
			Point pSum = null;
			foreach (Point d in simplexStart)
			{
				if (pSum == null)
					pSum = new Point(d);
				else
					pSum.AffineUpdate(1.0, d, 1.0, 0.0);
				lManyY.Add(new PointValue(d, f.Evaluate(d)));
			}

			// Scratch vertex reused by every TryMove.
			PointValue pvTemp = new PointValue(lManyY[0]);
			int itMark = 0;
			while (true)
			{
				itMark++;
				PrintSimplex(itMark, lManyY);

				int iHighest;
				int iNextHighest;
				int iLowest;

				// iHighest ends at the smallest value, iLowest at the largest and iNextHighest at
				// the second largest. Needs at least two vertices.
				iLowest = lManyY[0].Value > lManyY[1].Value ? 0 : 1;
				iHighest = 1 - iLowest;
				iNextHighest = 1 - iLowest;

				for (int ii = 2; ii < lManyY.Count; ii++)
				{
					if (lManyY[ii].Value < lManyY[iHighest].Value)
						iHighest = ii;
					if (lManyY[ii].Value > lManyY[iLowest].Value)
					{
						iNextHighest = iLowest;
						iLowest = ii;
						continue;
					}
					if (lManyY[ii].Value > lManyY[iNextHighest].Value)
						iNextHighest = ii;
				}
				// Check for termination
				if (this.ConvergedOnRange(lManyY[iHighest].Value, lManyY[iLowest].Value) || itMark >= DownhillSimplex.MaxNumIterations)
					return new PointValue(lManyY[iHighest]);

				// Begin a new iteration.  First, reflect the simplex using iLowest (contractive)
				this.TryMove(lManyY, pSum, f, iLowest, -1.0, pvTemp);

				// If we have moved lower, try exploding outwards.
				if (lManyY[iLowest].Value <= lManyY[iHighest].Value)
					this.TryMove(lManyY, pSum, f, iLowest, 2.0, pvTemp);
				else if (lManyY[iLowest].Value >= lManyY[iNextHighest].Value)
				{
					// if we did not move anywhere at all, try halving
					double dOldHigh = lManyY[iLowest].Value;
					// Reflection did not beat the second-largest vertex, so try a half step toward
					// the opposite face. If the largest vertex is still no better, shrink all
					// vertices toward iHighest.
					TryMove(lManyY, pSum, f, iLowest, 0.5, pvTemp);
					// If we still did not move anywhere at all, try contracting towards the lowest point
					if (lManyY[iLowest].Value >= dOldHigh)
						this.ContractAll(lManyY, pSum, f, iHighest);
				}

				// we are finished with this iteration.
			}
		}

		private void PrintSimplex(int iIterations, List<PointValue> lpv)
		{
			Common.Utils.Logger.WriteLine("Iteration {0}", iIterations);
			foreach (PointValue pv in lpv)
				Common.Utils.Logger.WriteLine(pv.ToString());
			Common.Utils.Logger.WriteLine("---------");
		}
		/// <summary>
		/// Moves every vertex but iMin halfway to it. The sum update matches: with N vertices the
		/// new sum is 0.5*sum + (N/2)*lpv[iMin].
		/// </summary>
		private void ContractAll(List<PointValue> lpv, Point pSum, IFunction f, int iMin)
		{
			// contract everything but the "min"

			pSum.AffineUpdate(0.5, lpv[iMin].Point, lpv.Count / 2.0, 0.0);
			for (int ii = 0; ii < lpv.Count; ii++)
			{
				if (ii != iMin)
				{
					lpv[ii].Point.AffineUpdate(0.5, lpv[iMin].Point, 0.5, 0.0);
					lpv[ii].Value = f.Evaluate(lpv[ii].Point);
				}
			}
		}
		private void TryMove(List<PointValue> lpv, Point pSum, IFunction f, int iMax, double p, PointValue pvTemp)
		{
			// Expand the simplex by a factor of p through the face opposite the high point.
			
			// pSum, on call, contains us + all other points.
			// into pvTemp, we copy the sum of all other points.
			pvTemp.Point.Assign(pSum);

			// What we want is:
			//     desired_S_point = original_S_point + (1 - p) * original_high_point + (p - 1) * original_sum
			//     i.e.           =  p * (original_S_point - original_high_point) - (original_S_point - original_sum)
			//  we store the points for use later.

			double dDesiredRatio = (1.0 - p) / pSum.Count;
			double dOtherRatio = p - dDesiredRatio;

			// Gives the point p times the moved vertex's offset from the centroid of the rest,
			// measured from that centroid. E.g. n=3 coordinates, p=-1: ratios 2/3 and -5/3, so the
			// point is 2c minus the vertex, with c the centroid of the other three, a plain
			// reflection.
			pvTemp.Point.AffineUpdate(dDesiredRatio, lpv[iMax].Point, dOtherRatio, 0.0);
			pvTemp.Value = f.Evaluate(pvTemp.Point);

			// The trial replaces the vertex only when strictly lower. pSum drops the old point and
			// adds the new one, so it stays equal to the vertex sum.
			if (pvTemp.Value < lpv[iMax].Value)
			{
				pSum.AffineUpdate(1.0, lpv[iMax].Point, -1.0, 0.0);
				lpv[iMax].Assign(pvTemp);			// 2n operations here, assuming the high value is seldom used
				pSum.AffineUpdate(1.0, lpv[iMax].Point, 1.0, 0.0);
			}
		}


		private bool ConvergedOnRange(double p, double p_2)
		{
			// Relative spread of the two values; TINY keeps the divisor nonzero when both are 0.
			// E.g. 1.0 and 1.001 give 0.002/2.001, about 0.0009995, under the default 0.001.
			double d = 2 * Math.Abs(p - p_2) / (Math.Abs(p + p_2) + DownhillSimplex.TINY);
			return d < DownhillSimplex.Tolerance;
		}

		#endregion

		#region Simplex Specification

		/// <summary>
		/// Just a convenience class.  It's a list of Points that must also be well-formed: each successive
		/// point in the simplex should have one more dimension than the one before.  I.e. if we had the basic
		/// unit simplex in 3d, we would have lUnitSimplex = {(0,0,0), (1,0,0), (0,1,0), (0,0,1)}
		/// </summary>
		public class Simplex : List<Point>
		{
			public Simplex()
			{}
			public Simplex(IEnumerable<Point> e) : base(e) { }

			/// <summary>
			/// Returns whether the simplex is well-formed or not.
			/// </summary>
			public bool WellFormed
			{
				get
				{
					// Every point must have Count-1 coordinates, so n dimensions take n+1 points.
					foreach (Point point in this)
						if (point.Count != this.Count - 1)
							return false;
					return true;
				}
			}
		}
		#endregion
	}
}
