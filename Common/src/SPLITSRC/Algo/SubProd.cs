/*
 * Holds one combination of parent, left and right sub-state indices with a value, which
 * SparseInsideOutside adds to log scores as the rule score. ToString prints it as
 * "parent,left,right:value".
 */
using System;
using System.Text;

namespace Common.Parsing.SplitMerge
{
    public class SubProd : IComparable<SubProd>
    {
        public int iParent;
        public int iLeft;
        public int iRight;
        public double dVal;
		public SubProd(int p, int l, int r, double v)
		{
			iParent = p;
			iLeft = l;
			iRight = r;
			dVal = v;
		}

		public SubProd(SubProd sp)
		{
			iParent = sp.iParent;
			iLeft = sp.iLeft;
			iRight = sp.iRight;
			dVal = sp.dVal;
		}

		public SubProd()
		{
			iParent = 0;
			iLeft = 0;
			iRight = 0;
			dVal = 0.0;
		}

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(iParent);
            sb.Append(",");
            sb.Append(iLeft);
            sb.Append(",");
            sb.Append(iRight);
            sb.Append(":");
            sb.Append(dVal);
            return sb.ToString();
        }

       
        #region IComparable<SubProd> Members

        /// <summary>
        /// Orders by parent, then left, then right. dVal is ignored, so two entries with the same
        /// indices but different values compare as equal.
        /// </summary>
        public int CompareTo(SubProd other)
        {
            if (this.iParent != other.iParent)
                return this.iParent.CompareTo(other.iParent);
            if (this.iLeft != other.iLeft)
                return this.iLeft.CompareTo(other.iLeft);
            if (this.iRight != other.iRight)
                return this.iRight.CompareTo(other.iRight);
            return 0;
        }

        #endregion
    }
}
