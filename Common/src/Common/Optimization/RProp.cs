/*
 * Minimizes a differentiable function with per-weight step sizes that adapt to gradient signs.
 * Each pass of Minimize asks the function for its value and gradient at the current weights, then
 * checks convergence over a sliding window of recent values. It then moves every weight by its own
 * step, in the direction opposite its gradient's sign. The public fields set the step limits,
 * multipliers and convergence window, and ValidateConstants checks them at the start of every
 * Minimize call. The caller's initial array is cloned, and the evolving copy is returned.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common.Numeric;
using Common.Utils;

namespace Common.Optimization
{
	/// <summary>
	/// Implementation of Riedmiller, M. and H. Braun. "Rprop--A Fast Adaptive Learning Algorithm", in
	/// Proceedings of the Seventh Symposium on Computer and Information Sciences, November 1992
	/// </summary>
	public class RProp
	{
		public double delta0 = 0.1;
		public double deltaMin = 0.000001;
		public double deltaMax = 50;
		public double etaPlus = 1.2;
		public double etaMinus = 0.5;
		public int ConvergenceRunningAvgLen = 10;
		public double ConvergenceTolerance = 0.001;
		public bool LogEpochStatistics = true;
		public bool LogAllVectors;

		public double[] Minimize(IDifferentiableFunction f, double[] rgdInitial)
		{
			return Minimize(f, ConvergenceTolerance, rgdInitial);
		}
		public double[] Minimize(IDifferentiableFunction f, double tolerance, double[] rgdInitial)
		{
			ValidateConstants(tolerance);
			int numWeights = rgdInitial.Length;
			// weight vector (size: numWeights * 1)
			double[] w = (double[])rgdInitial.Clone();
			double[] prevGradient = new double[numWeights];
			double[] gradient = new double[numWeights];
			double[] delta = new double[numWeights];
			for (int i = 0; i < numWeights; i++)
			{
				delta[i] = delta0;
			}
			double[] prevDeltaWeight = new double[numWeights];

			Queue<double> convergenceQueue = new Queue<double>();
			if (LogEpochStatistics)
			{
				string str = string.Format("{0,5} {1,12} {2,12} {3,12} {4,10} {5,10} {6,10}", "evals", "value", "|grad|^2", "avgup", "posfeats", "negfeats", "zerofeats");
				Logger.WriteLine(str);
				var sb = new StringBuilder();
				for (int i = 0; i < str.Length; i++)
					sb.AppendFormat("=");
				Logger.WriteLine(sb.ToString());
			}
			// t counts function evaluations and is printed in the "evals" column.
			int t = 0;
			while (true)
			{
				t++;
				// compute gradient, for example using backprop
				double value = f.ValueAt(w, gradient);
				double gradientNorm = Math.Sqrt(MyMath.DotProduct(gradient, gradient));

				if (LogAllVectors)
				{
					LogVector("wCur     ", w);
					LogVector("gradCur  ", gradient);
					LogVector("deltaCur     ", delta);
				}

				convergenceQueue.Enqueue(value);
				// Mean decrease per entry since the oldest value in the window: with oldest 100,
				// current 99 and 10 entries, avgUpdate is 0.1, and 0.1/99 ≈ 0.00101 is not below a
				// tolerance of 0.001.
				double avgUpdate = (convergenceQueue.Peek() - value) / convergenceQueue.Count;
				if (convergenceQueue.Count >= ConvergenceRunningAvgLen)
				{
					// Converges once the relative average decrease falls below tolerance, which a
					// rising value (negative avgUpdate) also satisfies.
					if (avgUpdate / Math.Abs(value) < tolerance)
					{
						if (LogEpochStatistics)
							Logger.WriteLine("{0,5} {1,12:g5} {2,12:g5} {3,12:g5}", t, value, gradientNorm, avgUpdate);
						break;
					}
					// Dropping the oldest value keeps the window at ConvergenceRunningAvgLen
					// entries.
					convergenceQueue.Dequeue();
				}

				int numPos = 0;
				int numNeg = 0;
				int numZero = 0;
				var dataStats = new OneVarStats();
				for (int r = 0; r < numWeights; r++)
				{
					double viaProd = gradient[r] * prevGradient[r];
					if (viaProd > 0)
					{
						numPos++;
						// Same gradient sign twice: grow the step by etaPlus, capped at deltaMax.
						double d = delta[r] = Math.Min(delta[r] * etaPlus, deltaMax);
						double dw = prevDeltaWeight[r] = -Math.Sign(gradient[r]) * d;
						w[r] += dw;
					}
					else if (viaProd < 0)
					{
						// Sign flip: shrink the step and undo the previous move. Zeroing the
						// gradient stores 0 as prevGradient, so the next pass takes the neutral
						// branch instead of shrinking again.
						numNeg++;
						delta[r] = Math.Max(delta[r] * etaMinus, deltaMin);
						w[r] = w[r] - prevDeltaWeight[r];
						prevDeltaWeight[r] = -prevDeltaWeight[r];
						gradient[r] = 0;
					}
					else
					{
						// Reached on the first pass, after a flip, or when either gradient is
						// exactly zero. A zero gradient gives Math.Sign 0, so the weight stays
						// put.
						numZero++;
						double dw = prevDeltaWeight[r] = -Math.Sign(gradient[r]) * delta[r];
						w[r] += dw;
					}
					dataStats.AddItem(delta[r]);
					prevGradient[r] = gradient[r];
					// The gradient is cleared so each ValueAt call starts from a zeroed array.
					gradient[r] = 0;
				}
				if (LogEpochStatistics)
					Logger.WriteLine("{0,5} {1,12:g5} {2,12:g5} {3,12:g5} {4,10} {5,10} {6,10} {7,8:g3} {8,8:g3} {9,8:g3} {10,8:g3}", t, value, gradientNorm, avgUpdate, numPos, numNeg, numZero, dataStats.Min, dataStats.Max, dataStats.Mean, dataStats.Stdev, dataStats.Count);
			}
			return w;
		}

		private void ValidateConstants(double tolerance)
		{
			if (delta0 <= 0)
				throw new Exception("Initial update value delta0 must be positive.");
			if (deltaMin <= 0 || deltaMin >= 1)
				throw new Exception("Minimal update value deltaMin must be between 0 and 1.");
			if (deltaMax <= 1)
				throw new Exception("Maximal update value deltaMax must be greater than one.");
			if (etaPlus <= 1)
				throw new Exception("Positive update multiplier etaPlus must be greater than one.");
			if (etaMinus <= 0 || etaMinus >= 1)
				throw new Exception("Negative update multiplier etaMinus must be between 0 and 1.");
			// The tolerance must also exceed deltaMin.
			if (tolerance <= 0 || tolerance <= deltaMin)
				throw new Exception("ConvergenceTolerance must be a positive value greater than the minimal weight update deltaMin, preferably greater by a factor of 10 or 100.");
			if (ConvergenceRunningAvgLen <= 0)
				throw new Exception("ConvergenceRunningAvgLen must be positive.");

		}

		private void LogVector(string sLabel, double[] rgd)
		{
			var sb = new StringBuilder();
			sb.Append(" ..........");
			sb.Append(sLabel);
			for (int i = 0; i < rgd.Length; i++)
			{
				sb.AppendFormat(" {0,10:g5}", rgd[i]);
			}
			Logger.WriteLine(sb.ToString());
		}
	}
}
