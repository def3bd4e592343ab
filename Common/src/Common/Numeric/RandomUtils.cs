using System;
using System.Collections.Generic;

namespace Common.Numeric
{
	/// <summary>
	/// This collection of methods make it easy to sample from a variety of
	/// parametric distributions using an IRandom random number generator.
	/// </summary>
	public class RandomUtils
	{
		/// <summary>
		/// Random integer uniformly select from [iMin, iMac) -- iMin is
		/// inclusive and iMac is exclusive.
		/// </summary>
		/// <param name="iMin"></param>
		/// <param name="iMac"></param>
		/// <returns></returns>
		public static int NextInt(IRandom r, int iMin, int iMac)
		{
			// NextDouble can return exactly 1.0, so Min clamps to iMac - 1; e.g. iMin 0, iMac 10
			// gives 10, clamped to 9.
			return Math.Min(iMin + (int)Math.Floor(NextDouble(r) * (iMac - iMin)), iMac - 1);
		}

		/// <summary>
		/// Dividing by uint.MaxValue, not 2^32, makes the range the closed [0, 1].
		/// </summary>
		const double OneOverMaxUintAsDouble = 1 / 4294967295.0;

		/// <summary>
		/// Random double uniformly distributed in [dMin, dMax]
		/// </summary>
		/// <param name="r">The random number generator</param>
		/// <param name="dMin">The Minimum value in the uniform distribution</param>
		/// <param name="dMax">The maximum value in the uniform distribution</param>
		public static double NextDouble(IRandom r, double dMin, double dMax)
		{
			return NextDouble(r) * (dMax - dMin) + dMin;
		}

		public static double NextDouble(IRandom r)
		{
			// A draw of 0 gives 0.0, which makes -Log in the exponential and gamma samplers
			// infinite.
			return r.NextRandom() * OneOverMaxUintAsDouble;
		}

		/// <summary>
		///  Draw a sample from a Bernoulli with probability p
		/// </summary>
		/// <param name="r">The random number generator</param>
		/// <param name="p">the probability of sampling 1 (otherwise samples are 0)</param>
		public static bool NextBinomial(IRandom r, double p)
		{
			// With <=, a draw of exactly 0.0 returns true even for p = 0.
			return NextDouble(r) <= p;
		}

		/// <summary>
		/// Draw a sample from a multinomial distribution with parameters defined by the
		/// distribution described in {@code rgd}, assumed to add to 1. 
		/// </summary>
		/// <param name="rgd">A partitioning of the interval [0,1]</param>
		public static int NextMultinomial(IRandom r, double[] rgd)
		{
			//  Sum the terms of rgd
			double dSum = 0.0;
			for (int i = 0; i < rgd.Length; i++)
				dSum += rgd[i];
			return NextMultinomial(r, rgd, dSum);
		}
		/// <summary>
		/// Weights need not sum to 1 when dSum is their sum; leftover from rounding falls to the
		/// last index.
		/// </summary>
		public static int NextMultinomial(IRandom r, double[] rgd, double dSum)
		{
			//  Generate a random value out of rnd
			double dWhichOne = r.NextRandom();
			dWhichOne /= 4.294967295E9;
			dWhichOne *= dSum;
			for (int i = 0; i < rgd.Length; i++)
			{
				if (dWhichOne <= rgd[i])
					return i;
				dWhichOne -= rgd[i];
			}
			return rgd.Length - 1;
		}
		/// <summary>
		/// Only the first iCount weights are scanned, so dSum should be their sum.
		/// </summary>
		public static int NextMultinomial(IRandom r, double[] rgd, int iCount, double dSum)
		{
			//  Generate a random value out of rnd
			double dWhichOne = r.NextRandom();
			dWhichOne /= 4.294967295E9;
			dWhichOne *= dSum;
			for (int i = 0; i < iCount; i++)
			{
				if (dWhichOne <= rgd[i])
					return i;
				dWhichOne -= rgd[i];
			}
			return rgd.Length - 1;
		}

		/// <summary>
		/// Sample from a Gaussian with mean 0 variance 1.
		/// </summary>
		public static double NextGaussianDouble(IRandom r)
		{
			//  Roll until there's an answer
			double x1, x2, w;
			// Polar method: rejects points outside the unit disc, about 21% of tries; only x1 of
			// the resulting pair is returned.
			do
			{
				x1 = 2 * NextDouble(r) - 1;
				x2 = 2 * NextDouble(r) - 1;
				w = x1 * x1 + x2 * x2;
			} while (w >= 1);

			//  Change that roll back to a gaussian value, then return it.  
			w = Math.Sqrt(-2 * Math.Log(w) / w);
			return x1 * w;
		}

		/// <summary>
		/// Sample from an exponential distribution with rate parameter 1.  This is also known
		/// as a negative exponential distribution.
		/// </summary>
		public static double NextExponentialDouble(IRandom r)
		{
			return NextExponentialDouble(r, 1);
		}

		/// <summary>
		/// Returns a double containing an exponentially distributed random number
		/// using 'dRate' as the rate.
		/// </summary>
		/// <param name="dRate">The rate parameter of the exponential.</param>
		public static double NextExponentialDouble(IRandom r, double dRate)
		{
			// Inverse CDF: -ln U / rate is exponential with that rate.
			return -Math.Log(NextDouble(r)) / dRate;
		}

		/// <summary>
		/// Sample from a gamma distribution with integer-valued shape parameter.
		/// Note: This method is linear in the value of iShape.
		/// </summary>
		/// <param name="iShape">the shape parameter for the gamma function</param>
		public static double NextGammaDouble(IRandom r, int iShape)
		{
			double dJointProb = 0;
			// Sum of iShape exponential(1) draws is Gamma(iShape, 1); iShape 0 or less returns 0.
			while ((iShape = iShape - 1) >= 0)
			{
				dJointProb -= Math.Log(NextDouble(r));
			}
			return dJointProb;
		}

		/// <summary>
		/// Sample from a gamma distribution with fractional shape parameter.
		/// Described in Robert, and Casella (1999) 
		/// </summary>
		/// <param name="dShape">the shape parameter for the gamma function</param>
		public static double NextGammaDouble(IRandom r, double dShape)
		{
			// algorithm schated from 
			// http://en.wikipedia.org/wiki/Gamma_distribution#Generating_gamma-distributed_random_variables
			int floorAlpha = (int)Math.Floor(dShape);
			// Gamma(floor) plus an independent Gamma(fraction) with the same scale is
			// Gamma(dShape); the fractional part is drawn by rejection below.
			double oldSchoolAlpha = dShape - floorAlpha;
			double sample1 = NextGammaDouble(r, floorAlpha);
			// e / (e + fraction) is the chance of taking the first branch.
			double deltaTitle = Math.Exp(1) / (Math.Exp(1) + oldSchoolAlpha);

			int numIterations = 1;
			double ksiTilda, sample2, eta, u;
			while (true)
			{
				eta = NextDouble(r);
				u = NextDouble(r);
				if (eta < deltaTitle)
				{
					ksiTilda = Math.Pow(eta / deltaTitle, 1 / oldSchoolAlpha);
					sample2 = u * Math.Pow(ksiTilda, oldSchoolAlpha - 1);
				}
				else
				{
					ksiTilda = 1 - Math.Log((eta - deltaTitle) / (1 - deltaTitle));
					sample2 = u * Math.Exp(-ksiTilda);
				}
				if (!(sample2 > Math.Pow(ksiTilda, oldSchoolAlpha - 1) * Math.Exp(-ksiTilda)))
					break;
				numIterations++;
			}
			double sample = ksiTilda;
			return sample1 + sample;
		}

		/// <summary>
		/// Sample from a Gamma distribution with shape parameter dShape and scale parameter dScale.
		/// </summary>
		/// <param name="dShape">the shape parameter for the gamma function</param>
		/// <param name="dScale">the scale parameter for the gamma function (inverse of the rate hence the multiplication in this method)</param>
		public static double NextGammaDouble(IRandom r, double dShape, double dScale)
		{
			return NextGammaDouble(r, dShape) * dScale;
		}

		//from Numerical Methods for Bayesian Data analysis and Machine learning
		public static List<double> NextDirichletDouble(IRandom r, List<double> alpha)
		{
			// Independent Gamma(alpha_i, 1) draws divided by their sum are Dirichlet(alpha); empty
			// alpha gives an empty list.
			List<double> gammaNs = new List<double>();
			double sum = 0;
			foreach (double a in alpha)
			{
				double alphaN = (double)a;
				double gammaN = NextGammaDouble(r, alphaN);
				gammaNs.Add(gammaN);
				sum = sum + gammaN;
			}
			for (int i = 0; i < gammaNs.Count; i++)
			{
				gammaNs[i] = gammaNs[i] / sum;
			}
			return gammaNs;
		}


		public static float NextFloat(IRandom r, float fMin, float fMax)
		{
			uint val = r.NextRandom();
			float range = (fMax - fMin);
			// Scales by about 1/2^32 in float, whose 24-bit precision maps many uint values to the
			// same result.
			float zero_one_range = range / 4.2949673E9f;
			return ((float)val) * zero_one_range + fMin;
		}

		public static float NextFloat(IRandom r)
		{
			return ((float)r.NextRandom()) / 4.2949673E9f;
		}

		/// <summary>
		/// Sample from a Gaussian with mean 0 variance 1.
		/// </summary>
		public static float NextGaussianFloat(IRandom r)
		{
			//  Roll until there's an answer
			float x1, x2, w;
			do
			{
				x1 = 2 * NextFloat(r) - 1;
				x2 = 2 * NextFloat(r) - 1;
				w = x1 * x1 + x2 * x2;
			} while (w >= 1);

			//  Change that roll back to a gaussian value, then return it.  
			w = (float)Math.Sqrt(-2 * (float)Math.Log(w) / w);
			return x1 * w;
		}


		/// <summary>
		/// Sample an orthogonal matrix (i.e., a matrix whose columns and rows are mutually orthogonal
		/// and are all unit vectors).  
		/// This implementation follows Section 3 in
		///Stewart, G., "The efficient generation of random orthogonal matrices with an
		///application to condition estimators", SIAM Journal on Numerical Analysis,
		///17(3), 1980, pp. 403-409.
		/// </summary>
		/// <param name="sz"></param>
		/// <returns></returns>
		public static double[,] NextOrthogonalMatrix(IRandom r, int sz) //from Stewart '80 paper
		{
			// Starts from the identity and applies one Householder reflection per step on rows n-1
			// to sz-1, then random signs.
			var m = new double[sz, sz];
			var d = new double[sz];
			int n, i, j;
			for (n = 0; n < sz; n++)
				m[n, n] = 1;

			for (n = sz - 1; n >= 1; n--)
			{
				var v = new double[sz - n + 1];
				for (i = 0; i < v.Length; i++)
					v[i] = NextDouble(r, -1, 1);
				double magV = MyMath.Norm(v);
				// Zero counts as +1 so v[0] + magV never cancels.
				double sgn = Math.Sign(v[0]) + (v[0] == 0 ? 1 : 0);
				magV *= sgn;
				d[n - 1] = -sgn;
				v[0] += magV;
				// After the update vBeta = v.v / 2, so the reflection is I - v v^T / vBeta.
				double vBeta = magV * v[0];

				// vTr holds v^T times the affected rows, all computed before the update below
				// changes those rows.
				var vTr = new double[sz];
				for (i = 0; i < sz; i++)
				{
					for (int j2 = n - 1; j2 < sz; j2++)
					{
						var row = j2 - n + 1;
						vTr[i] += v[row] * m[j2, i];
					}
				}

				for (i = 0; i < sz; i++)
				{
					for (j = n - 1; j < sz; j++)
					{
						var row = j - n + 1;
						m[j, i] -= v[row] * vTr[i] / vBeta;
					}
				}
			}

			// The first sz - 1 rows take the signs in d; the last gets a random sign, so both
			// determinants occur.
			for (i = 0; i < sz - 1; i++)
				for (j = 0; j < sz; j++)
					m[i, j] = d[i] * m[i, j];

			var signum = Math.Sign(NextDouble(r, -1, 1));
			for (i = 0; i < sz; i++)
				m[sz - 1, i] = m[sz - 1, i] * signum;

			return m;
		}



		/// <summary>
		/// A static method to shuffle an array
		/// </summary>
		/// <param name="rnd"></param>
		/// <param name="list"></param>
		/// <typeparam name="T"></typeparam>
		public static void Shuffle<T>(Random rnd, IList<T> list)
		{
			// Fisher-Yates: each position swaps with a uniform index at or below it. Uses
			// System.Random, not IRandom.
			int n = list.Count;
			while (n > 1)
			{
				n--;
				int k = rnd.Next(n + 1);
				T value = list[k];
				list[k] = list[n];
				list[n] = value;
			}
		}
	}
}
