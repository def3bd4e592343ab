/*
 * Finds a best-scoring binary bracketing of a sentence pair over an ItgChart of phrase-pair
 * probabilities and returns it as a tree of Terminal, Concat and Swap nodes. ViterbiParseMonotone
 * uses only Concat and builds the trees while it scores, through ConcatTrees. ViterbiParse also
 * allows Swap: it writes scores and split codes into the chart and rebuilds the tree afterwards
 * with ReconstructTree. Alignment and GetString read a finished tree back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Common.MT.ITG
{
	public class ItgTree
	{
		public enum NodeType
		{
			Terminal,
			Concat,
			Swap
		};

		public NodeType Type;

		public ItgTree Left;
		public ItgTree Right;

		public int I;
		public int K;
		public int L;
		public int N;

		/// <summary>
		/// Cell [r, t] holds the best log score and tree covering source 0..r and target 0..t. It
		/// is taken over every earlier corner plus one phrase pair from that corner to [r, t], and
		/// either side of that pair may be empty.
		/// </summary>
		public static ItgTree ViterbiParseMonotone(ItgChart<double> c, double fConcat, double fEmit, out double viterbiCost)
		{
			double dblLogConcat = Math.Log(fConcat);
			double dblLogEmit = Math.Log(fEmit);

			Common.LinearAlgebra.Matrix<Common.Collections.Argmax<double, ItgTree>> mtxViterbiScores = new Common.LinearAlgebra.Matrix<Common.Collections.Argmax<double, ItgTree>>(c.SourceLen + 1, c.TargetLen + 1);

			// Only the origin is seeded; its score of 0 and null tree let a first phrase pair
			// start a tree without a Concat node.
			mtxViterbiScores[0, 0] = new Common.Collections.Argmax<double, ItgTree>(0, null);

			// Row-major order means every corner read below comes before [iRowEnd, iColEnd], so
			// its cell is already final.
			for (int iRowEnd = 0; iRowEnd <= c.SourceLen; iRowEnd++)
			{
				for (int iColEnd = 0; iColEnd <= c.TargetLen; iColEnd++)
				{
					Common.Collections.Argmax<double, ItgTree> argmax = new Common.Collections.Argmax<double, ItgTree>();

					if (iRowEnd > 0 || iColEnd > 0)
					{
						for (int iRowMid = 0; iRowMid <= iRowEnd; iRowMid++)
						{
							for (int iColMid = 0; iColMid <= iColEnd; iColMid++)
							{
								if (iRowMid == iRowEnd && iColMid == iColEnd)
									continue;

								//probability of the last phrase pair
								double dblPhrase = Math.Log(c[iRowMid, iRowEnd, iColMid, iColEnd, 0]) + dblLogEmit;

								//cost of concatenating with the previous best partition
								if (iRowMid > 0 || iColMid > 0)
									dblPhrase += dblLogConcat;

								//consider concatenating them
								Common.Collections.Argmax<double, ItgTree> a = ConcatTrees(mtxViterbiScores[iRowMid, iColMid], iRowMid, iRowEnd, iColMid, iColEnd, dblPhrase);
								argmax.Update(a);
							}
						}
						mtxViterbiScores[iRowEnd, iColEnd] = argmax;
					}
				}
			}

			viterbiCost = mtxViterbiScores[c.SourceLen, c.TargetLen].Value;
			return mtxViterbiScores[c.SourceLen, c.TargetLen].Backtrace;
		}

		/// <summary>
		/// Extends a prefix result with the terminal box [i, j) x [l, m) of log score p. It returns
		/// Concat(prior tree, terminal) with score prior + p, or the bare terminal with score p, so
		/// repeated calls give a left-branching chain.
		/// </summary>
		private static Common.Collections.Argmax<double, ItgTree> ConcatTrees(Common.Collections.Argmax<double, ItgTree> argmax, int i, int j, int l, int m, double p)
		{
			if (argmax == null)
				return null;

			ItgTree treeNew = new ItgTree();
			treeNew.I = i;
			treeNew.K = j;
			treeNew.L = l;
			treeNew.N = m;
			treeNew.Type = ItgTree.NodeType.Terminal;

			double dblPreviousCost = 0;

			if (argmax.Initialized && argmax.Backtrace != null)
			{
				ItgTree treeConcat = new ItgTree();
				treeConcat.Type = ItgTree.NodeType.Concat;
				treeConcat.Left = argmax.Backtrace;
				treeConcat.Right = treeNew;
				dblPreviousCost = argmax.Value;
				treeNew = treeConcat;
			}

			return new Common.Collections.Argmax<double, ItgTree>(dblPreviousCost + p, treeNew);
		}

		/// <summary>
		/// Fills the chart bottom-up: channel 0 is read as the emission probability, channel 1
		/// receives each box's best log score and channel 2 its split code, which is 0 for a
		/// terminal.
		/// </summary>
		public static ItgTree ViterbiParse(ItgChart<double> c, double fConcat, double fInvert, double fEmit, out double viterbiCost)
		{
			// Only fInvert and fConcat become logs; fEmit stays a probability and is multiplied in
			// before the log below.
			fInvert = Math.Log(fInvert);
			fConcat = Math.Log(fConcat);

			//For every span, solve subproblems of the form
			//[n, n+j][m, m+k]

			for (int j = 1; j <= c.SourceLen; j++)
			{
				// Children always have a shorter source side, so an earlier pass of the j loop has
				// already filled them.
				for (int k = 1; k <= c.TargetLen; k++)
				{
					for (int n = 0; n <= c.SourceLen - j; n++)
					{
						int nEnd = n + j;

						for (int m = 0; m <= c.TargetLen - k; m++)
						{
							int mEnd = m + k;

							//Compute regular alignment
							double dblBestScore = Math.Log(fEmit * c[n, nEnd, m, mEnd, 0]);
							double fBacktrack = 0;

							//Compute inside probabilities for the concat and invert cases.
							for (int nMid = n + 1; nMid < nEnd; nMid++)
							{
								// Splits lie strictly inside both spans, so every child covers at
								// least one source word and one target word.
								for (int mMid = m + 1; mMid < mEnd; mMid++)
								{
									//concat case
									double dblScore = fConcat + c[n, nMid, m, mMid, 1] + c[nMid, nEnd, mMid, mEnd, 1];
									if (dblScore > dblBestScore)
									{
										dblBestScore = dblScore;
										// Packs both split points into one code: with TargetLen 4,
										// nMid 2 and mMid 3 the code is 2*5+3 = 13, and it is
										// never 0 since nMid >= 1.
										fBacktrack = nMid * (c.TargetLen + 1) + mMid;
									}

									//invert case
									dblScore = fInvert + c[n, nMid, mMid, mEnd, 1] + c[nMid, nEnd, m, mMid, 1];
									// For a swap, the left source half pairs with target [mMid,
									// mEnd) and the right source half with [m, mMid); the code is
									// negated to mark it.
									if (dblScore > dblBestScore)
									{
										dblBestScore = dblScore;
										fBacktrack = -(nMid * (c.TargetLen + 1) + mMid);
									}
								}
							}

							c[n, nEnd, m, mEnd, 1] = dblBestScore;
							c[n, nEnd, m, mEnd, 2] = fBacktrack;
						}
					}
				}
			}

			//Complete viterbi cost:  Each [0, sourcelen, 0, targetlen]
			viterbiCost = c[0, c.SourceLen, 0, c.TargetLen, 1];

			return ReconstructTree(0, c.SourceLen, 0, c.TargetLen, c);
		}

		private static ItgTree ReconstructTree(int i, int k, int l, int n, ItgChart<double> c)
		{
			int fBacktrack = (int)c[i, k, l, n, 2];

			//Create this node in the parse tree
			ItgTree this_tree = new ItgTree();

			//Terminal rule covering whole substring
			if (fBacktrack == 0)
			{
				this_tree.Type = ItgTree.NodeType.Terminal;
				this_tree.Left = this_tree.Right = null;

				this_tree.I = i;
				this_tree.K = k;
				this_tree.L = l;
				this_tree.N = n;

				return this_tree;
			}

			// Unpacks the code: 13 with TargetLen 4 gives nMid = 13 / 5 = 2 and mMid = 13 % 5 = 3.
			int nMid = Math.Abs(fBacktrack) / (c.TargetLen + 1);
			int mMid = Math.Abs(fBacktrack) % (c.TargetLen + 1);

			if (fBacktrack > 0)	//Concatenate rule
			{
				this_tree.Type = ItgTree.NodeType.Concat;
				this_tree.Left = ReconstructTree(i, nMid, l, mMid, c);
				this_tree.Right = ReconstructTree(nMid, k, mMid, n, c);
			}
			else //Invert rule
			{
				this_tree.Type = ItgTree.NodeType.Swap;
				this_tree.Left = ReconstructTree(i, nMid, mMid, n, c);
				this_tree.Right = ReconstructTree(nMid, k, l, mMid, c);
			}

			return this_tree;
		}

		/// <summary>
		/// Maps both id lists to words and adds one bracket per terminal, visiting Left before
		/// Right under Swap nodes too.
		/// </summary>
		public WordAlignment.PhraseAlignment Alignment(List<int> liSrc, List<int> liTgt, Text.IVocab vSrc, Text.IVocab vTgt)
		{
			WordAlignment.PhraseAlignment pa = new WordAlignment.PhraseAlignment(
				liSrc.ConvertAll<string>(i => vSrc[i]),
				liTgt.ConvertAll<string>(i => vTgt[i]));
			AlignmentHelper(pa);
			return pa;
		}

		private void AlignmentHelper(WordAlignment.PhraseAlignment pa)
		{
			switch (Type)
			{
				case ItgTree.NodeType.Terminal:
					pa.AddBracket(new WordAlignment.PhraseAlignment.Bracket(I, K, L, N));
					break;
				case ItgTree.NodeType.Concat:
				case ItgTree.NodeType.Swap:
					Left.AlignmentHelper(pa);
					Right.AlignmentHelper(pa);
					break;
			}
		}

		/// <summary>
		/// Prints each terminal as its source words, ==&gt; and its target words, Concat children
		/// inside [ , ] and Swap children inside &lt; , &gt;.
		/// </summary>
		public string GetString(List<int> liSrc, List<int> liTgt, Text.IVocab vSrc, Text.IVocab vTgt)
		{
			StringBuilder sb = new StringBuilder();
			GetStringHelper(liSrc, liTgt, vSrc, vTgt, sb);
			return sb.ToString();
		}

		private void GetStringHelper(List<int> liSrc, List<int> liTgt, Text.IVocab vSrc, Text.IVocab vTgt, StringBuilder sb)
		{
			switch (Type)
			{
				case ItgTree.NodeType.Terminal:
					for (int i = I; i < K; i++)
						sb.AppendFormat("{0} ", vSrc[liSrc[i]]);
					sb.Append("==>");
					for (int i = L; i < N; i++)
						sb.AppendFormat(" {0}", vTgt[liTgt[i]]);
					break;
				case ItgTree.NodeType.Concat:
					sb.Append(" [");
					Left.GetStringHelper(liSrc, liTgt, vSrc, vTgt, sb);
					sb.Append(", ");
					Right.GetStringHelper(liSrc, liTgt, vSrc, vTgt, sb);
					sb.Append("] ");
					break;
				case ItgTree.NodeType.Swap:
					sb.Append(" <");
					Left.GetStringHelper(liSrc, liTgt, vSrc, vTgt, sb);
					sb.Append(", ");
					Right.GetStringHelper(liSrc, liTgt, vSrc, vTgt, sb);
					sb.Append("> ");
					break;
			}
		}
	}
}
