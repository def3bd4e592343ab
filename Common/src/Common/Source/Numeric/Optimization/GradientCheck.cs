/*
 * Wraps a differentiable function, returning its value and gradient unchanged, and on each
 * evaluation checks that stepping against that gradient lowers the value, logging what it finds.
 */
using System;
using Common.Numeric;
using Common.Utils;

namespace Common.Optimization
{
	/// <summary>
	/// Proxy for an inner IDifferentiableFunction to make sure that the gradient is actually
	/// allowing you to go downhill!  Eg: in training CRFs, this is extremely convenient to make
	/// sure our gradient is correct.
	/// </summary>
	public class GradientCheck : IDifferentiableFunction
	{
		IDifferentiableFunction m_fnInner;
		public double MinimumGradientNorm = .1;
		public double InitialAlpha = -1.0;
		public double StepIncrement = 0.1;
		public double FinalAlpha = -1e-10;
		public bool Quiet = true;
		public bool Verbose = false;

		public GradientCheck(IDifferentiableFunction fn)
		{
			this.m_fnInner = fn;
		}

		#region IDifferentiableFunction Members

		public double ValueAt(double[] input, double[] gradient)
		{
			double dValue = this.m_fnInner.ValueAt(input, gradient);
			if (!this.Quiet)
				Utils.Logger.WriteLine();
			double dGradNorm = Math.Sqrt(MyMath.DotProduct(gradient, gradient));
			// Gradients with a norm below MinimumGradientNorm skip the check.
			if (dGradNorm < this.MinimumGradientNorm)
			{
				if(!this.Quiet)
					Utils.Logger.WriteLine("[gradcheck] norm of gradient ({0}) is below threshold ({1}); not running checks.", dGradNorm, this.MinimumGradientNorm);
				return dValue;
			}

			if (!this.Quiet)
				Utils.Logger.WriteLine("[gradcheck] f(x) = {0}; |grad f(x)| = {1}", dValue, dGradNorm);
			// The probes write into copies, so the caller's gradient is not overwritten by the
			// extra evaluations.
			double[] run = (double[])input.Clone();
			double[] tempgrad = (double[])gradient.Clone();
			double alpha = this.InitialAlpha;

			// With the defaults, alpha goes -1, -0.1, -0.01, … toward -1e-10, a step against the
			// gradient that shrinks each time.
			while (alpha <= this.FinalAlpha)
			{
				MyMath.Fill(tempgrad, 0.0);
				MyMath.AffineTransform(input, gradient, alpha, run);
				double dNewVal = m_fnInner.ValueAt(run, tempgrad);
				if (!this.Quiet)
					Utils.Logger.WriteLine("[gradcheck] f(x + {0} * grad) = {1}", alpha, dNewVal);
				if (dNewVal < dValue)
				{
					if (!this.Quiet)
						Utils.Logger.WriteLine("[gradcheck] Decreased; looks okay.");
					return dValue;
				}
				// StepIncrement below 1 shrinks the magnitude of alpha on each pass.
				alpha *= StepIncrement;
			}
			if (!this.Quiet)
				Utils.Logger.WriteLine("[gradcheck] Can't find increase; checking opposite direction.");
			// The second sweep steps along the gradient, growing alpha from 1e-10 toward 1 by
			// dividing by StepIncrement.
			alpha= -this.FinalAlpha;
			while (alpha <= -this.InitialAlpha)
			{
				MyMath.Fill(tempgrad, 0.0);
				MyMath.AffineTransform(input, gradient, alpha, run);
				double dNewVal = m_fnInner.ValueAt(run, tempgrad);
				if (!this.Quiet)
					Utils.Logger.WriteLine("[gradcheck] f(x + {0} * grad) = {1}", alpha, dNewVal);
				if (dNewVal < dValue)
				{
					// This message is written whatever Quiet is set to, because a decrease along
					// the gradient means its sign is suspect.
					Utils.Logger.WriteLine("[gradcheck] ERROR: found increase along opposite of gradient!");
					return dValue;
				}
				alpha /= StepIncrement;
			}

			// This point is reached only when neither direction lowered the value at any tried
			// step.
			Utils.Logger.WriteLine("[gradcheck] WARNING: No decrease found along gradient direction");
			return dValue;
		}

		#endregion
	}
}
