/*
 * Minimizes a differentiable function by steepest descent whose step size adapts as it goes. Each
 * trial step from the current point is taken against the gradient. If the trial lowers the value,
 * it is accepted and becomes the new point. If not, the step shrinks and the trial is repeated.
 * The search stops when the step falls below MinAlpha or when progress over recent accepted steps
 * becomes too small.
 */
using System;
using System.Collections.Generic;
using Common.Numeric;

namespace Common.Optimization
{
	public class AdaptiveGradientDescent
	{
		public double InitAlpha = 0.1;
		public double MinAlpha = 1e-10;
		public double MaxAlpha = 50.0;
		public double Strengthener = 1.2;
		public double Weakener = 0.2;
		public int ConvergenceRunningAvgLen = 10;
		public double ConvergenceTolerance = 0.001;
		public bool LogEpochStatistics = true;
		public bool LogAllVectors = false;

		public double[] Minimize(IDifferentiableFunction fn, double[] start)
		{	
			double[] point = (double[]) start.Clone();
			int n = start.Length;
			double[] grad = new double[n];
			double[] grad2 = new double[n];
			double[] point2 = new double[n];
			double alpha = InitAlpha;

			Queue<double> recentValues = new Queue<double>();

			if(this.LogEpochStatistics)
			{
				string sHeader = String.Format("{0,5} {1,12} {2,12} {3,12} {4,12} {5,12}", "evals", "value", "|grad|^2", "avgup", "stepsize", "gradcosine");
				Common.Utils.Logger.WriteLine(sHeader);
				for (int ii = 0; ii < sHeader.Length; ii++)
					Common.Utils.Logger.Write("=");
				Common.Utils.Logger.WriteLine();
			}

			int numEvals = 0;
			double fVal = fn.ValueAt(point, grad);
			numEvals++;
			while (true)
			{
				bool bFirstTry = true;
				double dCos = 0.0;
				double fVal2;
				while (alpha >= MinAlpha)
				{
					// Writes point - alpha*grad into point2, so point itself stays intact until
					// the trial is accepted.
					MyMath.AffineTransform(point, grad, -alpha, point2);
					MyMath.Fill(grad2, 0.0);
					fVal2 = fn.ValueAt(point2, grad2);
					// Cosine between the old and new gradients; if grad2 is all zeros this is NaN,
					// and the dCos > 0.0 test then fails.
					dCos = MyMath.DotProduct(grad, grad2) / Math.Sqrt(MyMath.DotProduct(grad, grad) * MyMath.DotProduct(grad2, grad2));
					numEvals++;
					if (fVal2 < fVal)
					{
						// The step grows only when the first trial succeeds and the gradient keeps
						// its rough direction. For example, 0.1 becomes 0.12, while a rejected
						// trial turns 0.1 into 0.02.
						if(bFirstTry && dCos > 0.0)
							alpha *= this.Strengthener;
						// Swapping the buffers makes the accepted gradient and point current
						// without copying, and the old arrays become the next scratch space.
						Common.Utils.Statics.Swap(ref grad2, ref grad);
						Common.Utils.Statics.Swap(ref point2, ref point);
						fVal = fVal2;
						break;
					}
						
					
					alpha *= this.Weakener;
					bFirstTry = false;
					if(this.LogEpochStatistics)
						Common.Utils.Logger.WriteLine("{0,5} {1,12:g5} {2,12} {3,12} {4,12:g5} {5,12:g5}", numEvals, fVal, "", "XXXX", alpha, dCos);
				}

				if (alpha < MinAlpha)
					break;

				double gradNormSq = Math.Sqrt(MyMath.DotProduct(grad, grad));

				recentValues.Enqueue(fVal);
				// Average decrease per entry since the oldest value still in the queue.
				double fAvgChange = (recentValues.Peek() - fVal) / recentValues.Count;

				if(this.LogEpochStatistics)
					Common.Utils.Logger.WriteLine("{0,5} {1,12:g5} {2,12:g5} {3,12:g5} {4,12:g5} {5,12:g5}", numEvals, fVal, gradNormSq, fAvgChange, alpha, dCos);

				if (recentValues.Count >= this.ConvergenceRunningAvgLen)
				{
					// Convergence is tested only once the queue holds ConvergenceRunningAvgLen
					// values, and the test is relative to the magnitude of the current value.
					if (fAvgChange / Math.Abs(fVal) < this.ConvergenceTolerance)
					{
						Common.Utils.Logger.WriteLine();
						break;
					}
					else
						recentValues.Dequeue();
				}
			}
			return point;
		}

		private void LogVector(string sLabel, double[] rgd)
		{
			Common.Utils.Logger.Write(" ..........");
			Common.Utils.Logger.Write(sLabel);
			for (int ii = 0; ii < rgd.Length; ii++)
				Common.Utils.Logger.Write(" {0,10:g5}", rgd[ii]);
			Common.Utils.Logger.WriteLine();
		}
	}
}
