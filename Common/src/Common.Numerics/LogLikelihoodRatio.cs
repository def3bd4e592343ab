using System;
using System.Collections.Generic;

namespace Common.Numeric
{
    public class LogLikelihoodRatio
    {


        // This computes the sum of the log likelihood for a word in the
        // ith sentence.  Let nsents be the total number of sentences in the
        // document, just as in LLR.  Further, let k be the number of times
        // the word is present in the document in the ith sentence (0 or 1)
        public static double BinomialLogLikelihood( double p, double n, double k )
        {
            if( p == 1.0 && n == k )
            {
                return 0.0;
            }
            if( p == 0.0 && k == 0.0 )
            {
                return 0.0;
            }
            // Any p of exactly 0 or 1 returns 0. This keeps Math.Log(0), which is negative
            // infinity, out of the sum; the two checks above return the same value.
            if( ( p == 0.0 ) || ( p == 1.0 ) )
            {
                return 0.0;
            }
            // Example: p = 0.5, n = 4, k = 1 gives 1 * ln 0.5 + 3 * ln 0.5 = 4 * -0.693 = -2.773.
            return ( k * Math.Log( p ) ) + ( ( n - k ) * Math.Log( 1 - p ) );
        }


        // Returns an item's log likelihood ratio in a two class problem.
        // c1 = the count of the item in the first class
        // c2 = the count of the item in the second class
        // cBoth = the count of the item in both classes
        public static double LLR( double c1, double c2, double cBoth, double nSents )
        {
            // some errors can result if we round.  All of the integers we're dealing with in this calc
            //  should be fairly small (millions or less), and therefore we should have full double precision anyways.
            double N_11 = c1;
            // N_11 is the first-class count and N_1_ is the rest of the sentences. N_12 and N_21
            // are the second-class counts inside and outside the first class.
            double N_1_ = Convert.ToDouble( nSents ) - N_11;
            double N_12 = cBoth;
            double N_21 = c2 - N_12;

            double P1 = N_12 / N_11;
            double P2 = N_21 / N_1_;
            // The pooled rate (N_12 + N_21) / (N_11 + N_1_) reduces to c2 / nSents.
            double P = c2 / nSents;


            double lhs1 = BinomialLogLikelihood( P1, N_11, N_12 );
            double lhs2 = BinomialLogLikelihood( P2, N_1_, N_21 );
            double rhs1 = BinomialLogLikelihood( P, N_11, N_12 );
            double rhs2 = BinomialLogLikelihood( P, N_1_, N_21 );

            // Separate rates are set against one pooled rate. When P1 equals P2, both equal P and
            // the result is 0.
            return lhs1 + lhs2 - rhs1 - rhs2;
        }
    }

    /// <summary>
    /// Compare orders by mean only, ascending. iStart, iEnd and var are ignored, so clusters with
    /// equal means compare as 0.
    /// </summary>
    [Serializable]
    public class clus : IComparer<clus>
    {
        public clus( double m, double v, long i, long j )
        {
            mean = m; var = v; iStart = i; iEnd = j;
        }
        public clus() { }
        public long iStart, iEnd;
        public double var, mean;

        #region IComparer<clus> Members

        public int Compare( clus X, clus Y )
        {
            if( X.mean > Y.mean )
            {
                return 1;
            }
            if( X.mean < Y.mean )
            {
                return -1;
            }
            return 0;
        }

        #endregion
    }
}
