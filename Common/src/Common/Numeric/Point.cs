/*
 * Point is a list of doubles whose arithmetic is built on one in-place step, AffineUpdate. The
 * operators and Distance copy the left operand and update the copy, so their operands stay
 * unchanged. PointValue pairs its own copy of a Point with a function value and orders by that
 * value, the form the optimizers return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Common.Numeric
{
    public class Point : List<double>
    {
        #region Constructors

        public Point() : base() { }

        public Point(IEnumerable<double> e) : base(e) { }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Sets each element to dScale * x + dWeight * p[i] + dConst and drops the p term when p is
        /// null; with x = 2, p[i] = 3, scale 1, weight -1 and constant 0, the result is -1. Length
        /// comes from this point, so p needs at least as many elements.
        /// </summary>
        public void AffineUpdate(double dScale, Point p, double dWeight, double dConst)
        {
            for (int i = 0; i < Count; i++)
                this[i] = dScale * this[i] + (p != null ? dWeight * p[i] : 0) + dConst;
        }

        public void Assign(Point p)
        {
            // Copies element-wise within the current length without resizing, so p needs at least
            // Count elements.
            for (int i = 0; i < Count; i++)
                this[i] = p[i];
        }

        public double Norm()
        {
            return MyMath.Norm(this.ToArray());
        }

        #endregion Public Methods

        #region Operators

        public static Point operator +(Point pt1, Point pt2)
        {
            Point pt3 = new Point(pt1);
            pt3.AffineUpdate(1.0, pt2, 1.0, 0);
            return pt3;
        }

        public static Point operator -(Point pt1, Point pt2)
        {
            Point pt3 = new Point(pt1);
            pt3.AffineUpdate(1.0, pt2, -1.0, 0);
            return pt3;
        }

        public static Point operator *(double dScale, Point pt)
        {
            Point pt2 = new Point(pt);
            pt2.AffineUpdate(dScale, null, 0, 0);
            return pt2;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<");
            bool first = true;
            foreach (double d in this)
            {
                if (first)
                    first = false;
                else
                    sb.Append(", ");

                sb.Append(d);
            }
            sb.Append(">");
            return sb.ToString();
        }

        #endregion Operators

        public double Distance(Point pt)
        {
            // Norm of this minus pt, computed on a copy so neither point changes.
            Point vect = new Point(this);
            vect.AffineUpdate(1.0, pt, -1.0, 0);
            return MyMath.Norm(vect.ToArray());
        }
    }

    public class PointValue : IComparable<PointValue>
    {
        public Point Point;
        public double Value;

        #region Constructors

        public PointValue(PointValue pv) : this(pv.Point, pv.Value) { }

        public PointValue(Point p, double d)
        {
            // The List constructor copies the elements, so later changes to the caller's Point do
            // not affect the stored one.
            Point = new Point(p);
            Value = d;
        }

        #endregion Constructors

        #region Public Methods

        public void Assign(PointValue pv)
        {
            Point.Assign(pv.Point);
            Value = pv.Value;
        }

        #endregion Public Methods

        #region Overrides

        /// <summary>
        /// Compare on Value feature
        /// </summary>
        /// <returns>1 if this Value one is larger, -1 if smaller, 0 if identical </returns>
        public int CompareTo(PointValue other)
        {
            // Only the sign of the value difference decides the order.
            return Math.Sign(Value - other.Value);
        }

        public override string ToString()
        {
            return Value.ToString() + "  " + Point.ToString();
        }

        #endregion Overrides
    }
}
