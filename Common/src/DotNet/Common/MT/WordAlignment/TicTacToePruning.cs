using System;
using System.Collections.Generic;
using Common.Collections;
using Common.LinearAlgebra;
using Common.MT.ITG;

namespace Common.MT.WordAlignment {
	/// <summary>
	/// Tic-tac-toe pruning is a fast alternative to beam search for decoding/alignment.
	/// </summary>
	public static class TicTacToePruning {
		/// <summary>
		/// Rows of T are source words and the last column is the null alignment. Adds each span
		/// pair's score over the global product into the chart, for pairs that pass both
		/// thresholds.
		/// </summary>
		public static void PruneOneWay(Matrix<double> T,
			double dGlobalThreshold, double dSpanTheshold, ItgChart<double> c, bool fSwap) {
			int n=T.Rows, m=T.Cols-1;
			if (n<=0 || m<=0)
				throw new Exception("Both source and target must have a positive word count!");
			if (n>=short.MaxValue || m>=short.MaxValue)
				throw new Exception("Both source and target must not exceed the maximum value of a short!");

			int iExpecteNumSourceLeaves = fSwap ? c.TargetLen : c.SourceLen;
			if (n != iExpecteNumSourceLeaves) throw new Exception("Source length doesn't match");
			int iExpecteNumTargetLeaves = fSwap ? c.SourceLen : c.TargetLen;
			if (m != iExpecteNumTargetLeaves) throw new Exception("Target length doesn't match");

			/*
			 * Find global product with no pruning.
			 */
			double dGlobalWeight = 1;
			int i,j;
			for (i=0;i<n;i++) {
				double dMax = T[i,0];
				double dP = dMax;
				for (j=1;j<=m;j++) {
					double d = T[i,j];
					if (d>dMax) dMax=d;
					dP += d;
				}
				dGlobalWeight *= dP;
			}

			// Find left maximal, right maximal sums
			Matrix<double> lmax = new Matrix<double>(n,m+1);
			Matrix<double> rmax = new Matrix<double>(n,m+1);
			int k;
			for (i=0;i<n;i++) {
				// lmax[i,j] is null plus row mass left of column j, and rmax[i,k] is mass from
				// column k on. Row [1,2,3 | null 0.5] with span [1,1] gives 1.5+3=4.5 outside.
				lmax[i,0] = T[i,m];
				rmax[i,m] = 0;
				for (j=1;j<=m;j++) {
					// initialize lmax
					lmax[i,j] = lmax[i,j-1] + T[i,j-1];
					// initialize rmax
					k = m-j;
					rmax[i,k] = rmax[i,k+1] + T[i,k];
				}
			}

			// Now we start pruning.

			Matrix<double> pl = new Matrix<double>(n+1,3);
			// State 0 means all rows so far are before the source span, 1 inside it, and 2 past
			// it.
			pl[0,0] = 1; pl[0,1] = 0; pl[0,2] = 0;

			double[] row_sums = new double[n];
			double[] row_max_sums = new double[n];
			for (int s=0;s<m;s++) {
				for (i=0;i<n;i++)
					row_sums[i] = T[i,m]; // don't forget null alignment
				for (int e=s;e<m;e++) {
					for (i=0;i<n;i++) {
						double dRowSum = row_sums[i] = row_sums[i] + T[i,e];
						double dRowMaxSum = row_max_sums[i] = lmax[i,s] + rmax[i,e+1];
						pl[i+1,0] = pl[i,0] * dRowMaxSum;
						pl[i+1,1] = Math.Max(pl[i,0],pl[i,1]) * dRowSum;
						pl[i+1,2] = Math.Max(pl[i,1],pl[i,2]) * dRowMaxSum;
					}
					double dMaxProduct = Math.Max(pl[n,1], pl[n,2]);
					if (dMaxProduct >= (dGlobalWeight*dGlobalThreshold)) { // it's worth considering
						double dMinimumWorthConsideringProduct = Math.Max(dMaxProduct*dSpanTheshold, dGlobalWeight*dGlobalThreshold);
						double rp = 1;
						// rp is the outside mass of rows after isp. lp adds the inside sums of
						// rows ip..isp, so lp*pl[ip,0] is the exact score of that span pair.
						for (int isp=n-1;isp>=0;isp--) {
							if (rp*pl[isp+1,1] < dMinimumWorthConsideringProduct
								&& rp*pl[isp+1,2] < dMinimumWorthConsideringProduct) break;
							double lp = rp;
							for (int ip=isp;ip>=0;ip--) {
								if (lp*pl[ip+1,1] < dMinimumWorthConsideringProduct) break;
								lp *= row_sums[ip]; // now we've considered the word pairs together
								if (lp*pl[ip,0] >= dMinimumWorthConsideringProduct) {
									// it's worth considering
									// it's [ip,isp,s,e]
									// otherwise it's [s,e,ip,isp]
									if (fSwap) c[s,e,ip,isp,0] += (lp*pl[ip,0]/dGlobalWeight);
									else c[ip,isp,s,e,0] += (lp*pl[ip,0]/dGlobalWeight);
								}
							}
							rp *= row_max_sums[isp];
						}
					}
				}
			}

			// Done!
		}
	}

	/// <summary>
	/// A uniform word translation model implemented to test tic-tac-toe
	/// pruning.
	/// </summary>
	public class UniformWordTranslationModel : IWordTranslationModel {
		public float Prob(int iSource, int iTarget) {
			return 1;
		}

		public IEnumerable<Pair<int, int>> Keys() {
			return null;
		}
	}
}
