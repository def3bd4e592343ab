using System;
using System.Text;
using Common.Text;
using Common.Utils;
using Common.Numeric;
using Common.Collections;

namespace Common.MachineLearning
{
	/// <summary>
	/// This is an abstract representation of a feature vector. Different subclasses allow different
	/// representations of the feature vector: e.g., dense (with all dimensions stored) vs sparse
	/// (with only non-zero dimensions stored). These clases are designed to support operations like:
	///		v = a1 * x + a2 * y, including inner products <x, y>,
	/// which are what most numeric learning algorithms need.
	/// </summary>
	[Serializable] public abstract class FeatureVector
	{
		// we enforce subclass creation via a protected constructor
		protected FeatureVector() { }

		// make a copy of this object, including any inner collection objects 
		// (so the returned object is a deep copy)
		public abstract FeatureVector Copy();

		// return the scalar product Xv
		public abstract FeatureVector Scale(double c);

		// return the scalar product Xv (in place)
		public abstract void ScaleInPlace(double c);

		/// <summary>
		/// These operators always allocate a new vector through x.AffineUpdate, so x's subclass
		/// decides the representation and y must be compatible with it.
		/// </summary>
		public static FeatureVector operator +(FeatureVector x, FeatureVector y)
		{
			return x.AffineUpdate(1, y, 1);
		}

		public static FeatureVector operator -(FeatureVector x, FeatureVector y)
		{
			return x.AffineUpdate(1, y, -1);
		}

		// return (dScalar1 * this + dScalar2 * fv)
		public abstract FeatureVector AffineUpdate(double dScalar1, FeatureVector fv, double dScalar2);

		// in place update this = (dScalar1 * this + dScalar2 * fv)
		public abstract void AffineUpdateInPlace(double dScalar1, FeatureVector fv, double dScalar2);

		/// <summary>
		/// For two vectors, * is the inner product, not an element-wise product.
		/// </summary>
		public static double operator *(FeatureVector x, FeatureVector y)
		{
			return x.Dot(y);
		}

		// inner product = \sum_i (this_i * fv_i)
		public abstract double Dot(FeatureVector y);
	}

	/// <summary>
	/// A dense feature vector is one that assigns values to all dimensions (zero for all dimensions that
	/// really should be zero). Up to a point, this is less efficient than a sparse feature vector
	/// implementation. In particular, the Dot product operator can be much faster with sparse repreesntation
	/// when only a small number of dimensions are actually non-zero.
	/// </summary>
	[Serializable] public class DenseFeatureVector : FeatureVector
	{
		// the one required data member: this is directly accessible
		public double[] m_values;

		/// <summary>
		/// m_values stays null here, so Dimensions and every operation throw until m_values is
		/// assigned.
		/// </summary>
		public DenseFeatureVector()
		{
			m_values = null;
		}
		public DenseFeatureVector(int dimension)
		{
			m_values = new double[dimension];
		}
		/// <summary>
		/// The input is copied, so later changes to rgd do not affect this vector.
		/// </summary>
		public DenseFeatureVector(double[] rgd)
		{
			m_values = new double[rgd.Length];
			Array.Copy(rgd, m_values, m_values.Length);
		}

		public override FeatureVector Copy()
		{
			DenseFeatureVector t = new DenseFeatureVector(this.Dimensions);
			Array.Copy(this.m_values, t.m_values, m_values.Length);
			return t;
		}

		// how long is this?
		public int Dimensions { get { return m_values.Length; } }

		// convenient accessors for element-wise operations
		public double this[int i]
		{
			get { return m_values[i]; }
			set { m_values[i] = value; }
		}

		// return a copy of this * c
		public override FeatureVector Scale(double c)
		{
			// Scale works on a deep copy, so this vector is left unchanged.
			DenseFeatureVector t = (DenseFeatureVector)Copy();
			t.ScaleInPlace(c);
			return t;
		}

		// in place update this = this * c
		public override void ScaleInPlace(double c)
		{
			for (int i = 0; i < m_values.Length; i++)
				m_values[i] *= c;
		}

		// return (dScalar1 * this + dScalar2 * fv)
		public override FeatureVector AffineUpdate(double dScalar1, FeatureVector fv, double dScalar2)
		{
			DenseFeatureVector x = this;
			// fv must be a DenseFeatureVector or the cast throws. The loop follows this vector's
			// length: a shorter fv throws IndexOutOfRangeException, and extra entries in a longer
			// one are ignored. Example: x=[1,2], fv=[3,4], dScalar1=2, dScalar2=-1 gives [-1, 0].
			DenseFeatureVector y = (DenseFeatureVector)fv;
			DenseFeatureVector z = new DenseFeatureVector(x.m_values.Length);

			for (int i = 0; i < x.m_values.Length; i++)
				z.m_values[i] = x.m_values[i] * dScalar1 + y.m_values[i] * dScalar2;
			return z;
		}

		// in place update this = (dScalar1 * this + dScalar2 * fv)
		public override void AffineUpdateInPlace(double dScalar1, FeatureVector fv, double dScalar2)
		{
			DenseFeatureVector x = this;
			DenseFeatureVector y = (DenseFeatureVector)fv;

			for (int i = 0; i < x.m_values.Length; i++)
				x.m_values[i] = x.m_values[i] * dScalar1 + y.m_values[i] * dScalar2;
		}

		// inner product = \sum_i (this_i * fv_i)
		public override double Dot(FeatureVector f)
		{
			DenseFeatureVector x = this;
			// The same dimension rule applies: f must be at least as long as this vector.
			DenseFeatureVector y = (DenseFeatureVector)f;

			double d = 0;
			for (int i = 0; i < x.m_values.Length; i++)
				d += x.m_values[i] * y.m_values[i];
			return d;
		}

		/// <summary>
		/// The length is taken from a, so b must have at least a.Dimensions entries.
		/// </summary>
		public static double operator *(DenseFeatureVector a, double[] b)
		{
			double d = 0;
			for (int i = 0; i < a.m_values.Length; i++)
				d += a.m_values[i] * b[i];
			return d;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("[");
			for (int i = 0; i < m_values.Length; i++)
			{
				if (i != 0)
					sb.Append(", ");
				// Each value is right-aligned in 6 characters with 4 significant digits, so
				// 3.14159 prints as " 3.142".
				sb.AppendFormat("{0,6:g4}", m_values[i]);
			}
			sb.Append("]");
			return sb.ToString();
		}
	}
}
