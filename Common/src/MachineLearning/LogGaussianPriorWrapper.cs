using Common.Text;
using Common.Utils;
using Common.Numeric;
using Common.Collections;
using Common.Optimization;

namespace Common.MachineLearning
{
	/// <summary>
	/// This class wraps a differentiable objective function (like a log likelihood) to add on a
	/// log-prior term that can be automatically computed. One example of doing this is for
	/// training params of probability distributions (like loglinear models like
	/// MaxEnt) with a Gaussian prior over the parameters: this class allows you to
	/// automatically add this to a raw "LogLikelihhod" function (IDifferentiableFunction),
	/// to get the MAP objective function.
	/// </summary>
	public class LogGaussianPriorWrapper : IDifferentiableFunction
	{
		IDifferentiableFunction m_f;
		double m_dVariance;
		double m_dVarianceSquaredInverse;

		public LogGaussianPriorWrapper(IDifferentiableFunction f, double dVariance)
		{
			m_f = f;
			m_dVariance = dVariance;
			// dVariance enters squared, so the penalty is x²/(2·dVariance²) and acts like a
			// Gaussian with standard deviation dVariance. Zero gives an infinite factor.
			m_dVarianceSquaredInverse = 1.0 / (dVariance * dVariance);
		}

		public double ValueAt(double[] input, double[] gradient)
		{
			// The inner function fills gradient first, and the prior terms are then added per
			// coordinate. Example: dVariance=2, x=4 adds 2 to the value and 1 to the gradient.
			double dValue = m_f.ValueAt(input, gradient);
			for (int i = 0; i < input.Length; i++)
			{
				double x = input[i];
				dValue += (x * x * m_dVarianceSquaredInverse) / 2.0;
				gradient[i] += x * m_dVarianceSquaredInverse;
			}
			return dValue;
		}
	}
}
