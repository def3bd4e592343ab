/*
 * Holds a grammar rule as integer labels for a parent and one or two children, plus a finite
 * weight; a RightChildLabel of -1 marks a rule with only one child. Print turns the labels into
 * symbol strings through a vocabulary, while ToString shows the raw codes and the ID. Equals and
 * GetHashCode look only at the three labels, but CompareTo also uses weight and ID, so two
 * productions can be Equal and still not compare as zero.
 */
using System;
using System.Linq;
using System.Text;

using Common.Text;

namespace Common.Parsing
{
    /// <summary>
    /// A weighted grammar production.
    /// </summary>
    public class Production : IComparable<Production>
    {
        public int ProductionID;
        public int ParentLabel;
        public int LeftChildLabel;
        public int RightChildLabel;
        public double Weight;  
        public bool IsTerminal;

        /// <summary>
        /// Creates a new binary (or unary+terminal) production.
        /// </summary>
        public Production(int id, int parent, int left, int right, double weight, bool isTerminal)
        {
            ProductionID = id;
            ParentLabel = parent;
            LeftChildLabel = left;
            RightChildLabel = right;
            // NaN and infinite weights are rejected because CompareTo calls Math.Sign on a weight
            // difference, and Math.Sign throws on NaN, which is also what two equal infinities
            // would produce.
            if (Double.IsNaN(weight) || Double.IsInfinity(weight))
            {
                throw new ArgumentException("weight must be finite.");
            }
            Weight = weight;
            IsTerminal = isTerminal;
        }

        /// <summary>
        /// Returns a human readable string representation.
        /// </summary>
        public string Print(IVocab v)
        {
            StringBuilder sOut = new StringBuilder(v[ParentLabel]);
            sOut.Append(" -> ");
            sOut.Append(v[LeftChildLabel]);
            // A right label of -1 means a single child, so only "Parent -> Left" is printed, with
            // no trailing space.
            if (RightChildLabel != -1)
            {
                sOut.Append(" ");
                sOut.Append(v[RightChildLabel]);
            }
            return sOut.ToString();
        }

        /// <summary>
        /// Returns a string representation.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sOut = new StringBuilder();
            sOut.Append(ParentLabel);
            sOut.Append(" -> ");
            sOut.Append(LeftChildLabel);
            if (RightChildLabel != -1)
            {
                sOut.Append(" ");
                sOut.Append(RightChildLabel);
            }
            sOut.Append(" (");
            sOut.Append(ProductionID);
            sOut.Append(")");
            return sOut.ToString();
        }

        /// <summary>
        /// Defines a total ordering on the set of productions.
        /// </summary>
        public int CompareTo(Production other)
        {
            // Left and right children are compared before anything else, so a sorted list keeps
            // productions that share the same children next to each other, ordered by weight
            // within that group.
            int ret = Math.Sign(LeftChildLabel - other.LeftChildLabel);
            if (ret != 0)
            {
                return ret;
            }
            ret = Math.Sign(RightChildLabel - other.RightChildLabel);
            if (ret != 0)
            {
                return ret;
            }
            ret = Math.Sign(Weight - other.Weight);
            if (ret != 0)
            {
                return ret;
            }
            ret = Math.Sign(ParentLabel - other.ParentLabel);
            if (ret != 0)
            {
                return ret;
            }
            // The ID is the last tie-breaker, so only productions with identical labels, weight
            // and ID compare as zero.
            return Math.Sign(ProductionID - other.ProductionID);
        }


        /// <summary>
        /// Hashcode function.
        /// </summary>
        public override int GetHashCode()
        {
            int ret = ParentLabel;
            ret *= 37;
            ret += LeftChildLabel;
            // The right child is mixed in only when it is positive, so -1 and 0 both leave the
            // hash at parent*37+left. For example, parent 2 and left 5 give 79, and a right child
            // of 4 turns that into 79*37+4 = 2927.
            if (RightChildLabel > 0)
            {
                ret *= 37;
                ret += RightChildLabel;
            }
            return ret;
        }

        /// <summary>
        /// Equals function.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Weight, ID and IsTerminal play no part here, so productions that differ only in
            // weight count as equal and hash alike.
            if (!(obj is Production))
            {
                return false;
            }
            return EqualCheck((Production)obj);
        }

        /// <summary>
        /// Verifies equality on the basis of labels only.
        /// </summary>
        public bool EqualCheck(Production p)
        {
            if (ParentLabel != p.ParentLabel)
            {
                return false;
            }
            if (LeftChildLabel != p.LeftChildLabel)
            {
                return false;
            }
            if (RightChildLabel != p.RightChildLabel)
            {
                return false;
            }
            return true;
        }
    }
}
