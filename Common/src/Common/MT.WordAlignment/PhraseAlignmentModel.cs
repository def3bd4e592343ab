/*
 * Learns phrase-to-phrase translation probabilities by passes over sentence pairs, then exposes
 * them for chart scoring and for writing to disk. Phrase pairs live in one trie whose paths run
 * source words, a -1 separator, then target words. Each trie node id indexes a NodeInfo holding
 * counts and the current probability. For each sentence a caller runs BeginSentence, then
 * IncrementPhraseCounts calls, then EndSentence. After a pass, Reestimate turns the gathered
 * counts into probabilities according to ModelType and zeroes the counts; Match then copies those
 * probabilities into an ItgChart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Common.Collections;
using Common.LinearAlgebra;
using Common.MT.ITG;
using Common.Numeric;
using Common.Text;
using Common.Utils;

namespace Common.MT.WordAlignment
{
	public class PhraseAlignmentModel
	{
		/// <summary>
		/// Chooses how Reestimate normalizes counts, and whether IncrementPhraseCounts counts at
		/// once or buffers weights until EndSentence.
		/// </summary>
		public ModelType Type;
		/// <summary>
		/// Subtracted from a source phrase's segment count during PredictSourceThenTarget
		/// reestimation, with the result floored at 1e-5 so the numerator stays positive.
		/// </summary>
		public double SegDiscount;
		/// <summary>
		/// When false, SegmentationProbs returns the raw source phrase probabilities; when true, it
		/// renormalizes them over all segmentations of the sentence.
		/// </summary>
		public bool PosteriorSeg;

		private NormType nt = NormType.Transducer;
		/// <summary>
		/// InternalIncrement drops pairs over these limits, which compare Second-First (length
		/// minus one): a limit of 3 rejects spans of four or more words.
		/// </summary>
		protected  int	m_iSourcePhraseLimit = 999;
		public int SourcePhraseLimit { get { return this.m_iSourcePhraseLimit; } set { this.m_iSourcePhraseLimit = value; } }
		protected  int	m_iTargetPhraseLimit = 999;
		public int TargetPhraseLimit { get { return this.m_iTargetPhraseLimit; } set { this.m_iTargetPhraseLimit = value; } }

		public bool VariationalBayes = true;
		/// <summary>
		/// Added to every count before exp-digamma, and multiplied by the number of outcomes in
		/// normalizers: a normalizer over 5 distinct followers gets 5 times this prior.
		/// </summary>
		public double VBPrior = 1e-10f;

		public IVocab SourceVocab;
		public IVocab TargetVocab;
		
		/// <summary>
		/// A node id is also the index into m_lni, so m_lni is grown whenever Add returns an id
		/// past its end.
		/// </summary>
		[CLSCompliant(false)] protected HashTrie m_ht = new HashTrie();

		[CLSCompliant(false)] protected List<NodeInfo> m_lni = new List<NodeInfo>();

		protected enum  NodeType
		{
			Unk = 0,
			Source = 1,
			Target = 2,
		}

		public enum ModelType
		{
			Joint,
			PredictLengthThenJoint,
			PredictSourceThenTarget,
		}
		
		private enum NormType
		{
			BrokenFwdBwd,
			Transducer,
		}

		[CLSCompliant(false)]
		protected class	NodeInfo
		{
			/// <summary>
			/// Expected count for the current pass. On pair nodes it is the pair's weight; on
			/// source nodes in PredictSourceThenTarget it is the number of uses as a segment.
			/// Reestimate zeroes it.
			/// </summary>
			public double	NumCounts;
			/// <summary>
			/// On source nodes, the total weight of all pairs sharing that source phrase, used as
			/// the normalizer for conditional target probabilities.
			/// </summary>
			public double	DenomCounts;
			public double	Prob;
			/// <summary>
			/// Target marks the end node of a pair path and Source the end of its source phrase;
			/// WriteModel and Reestimate select nodes by this.
			/// </summary>
			public NodeType NT;

			// used for predicting source segmentation
			public int		FollowerCount;
			/// <summary>
			/// Occurrences of this source phrase anywhere in the corpus, counted by BeginSentence
			/// only before the first Reestimate.
			/// </summary>
			public int		SourceCount;

			// used for making posterior segmentations work out
			public sbyte	SourceLen = -1;
			public sbyte	TargetLen = -1;
			/// <summary>
			/// Trie id of the pair's last source word, linking a pair node to the source node whose
			/// DenomCounts and FollowerCount normalize it.
			/// </summary>
			public int		SourceNode = -1;
		}

		public PhraseAlignmentModel(IVocab vSrc, IVocab vTgt)
		{
			this.SourceVocab = vSrc;
			this.TargetVocab = vTgt;
		}

		/// <summary>
		/// Recovers each pair by climbing parents from its target node: labels up to the -1
		/// separator give the target words backwards, then the separator's parent leads through the
		/// source words back to the root. Both lists are reversed and written as prob ||| source
		/// ||| target, keeping only pairs above fLimit.
		/// </summary>
		public void WriteModel(string sFile, double fLimit)
		{
			using (StreamWriter sw = new StreamWriter(sFile, false, System.Text.Encoding.Unicode))
			{
				XList<int>	li = new XList<int>();
				XList<int>	li2 = new XList<int>();
				for (int i = 0; i < m_lni.Count; i++) // this does not take into account the fact that word probability sums to one over all target
				{
					if (m_lni[i].NT == NodeType.Target && m_lni[i].Prob > fLimit)
					{
						int	id = i;
						li.Clear();
						li2.Clear();
						while (true)
						{
							int iLabel = m_ht.Label(id);
							if (iLabel == -1)
							{
								break;
							}
							li.Add(iLabel);
							id = m_ht.Parent(id);
						}
						id = m_ht.Parent(id); // now on end of target
						while (true)
						{
							if (id == m_ht.Root)
							{
								break;
							}
							li2.Add(m_ht.Label(id));
							id = m_ht.Parent(id);
						}
						Reverse(li);
						Reverse(li2);
						sw.WriteLine("{2:0.00000000} ||| {0} ||| {1}", li2.Untokenize(this.SourceVocab), li.Untokenize(this.TargetVocab), m_lni[i].Prob);
					}
				}
			}
			// Source segmentation probabilities go to a sibling file with the .srcseg suffix, one
			// source phrase per line, with no cutoff.
			if (Type == ModelType.PredictSourceThenTarget)
			{
                using (StreamWriter sw = new StreamWriter(sFile + ".srcseg", false, System.Text.Encoding.Unicode)) {
                    XList<int> li2 = new XList<int>();
                    for (int i = 0; i < m_lni.Count; i++) {
                        if (m_lni[i].NT == NodeType.Source) {
                            int id = i;
                            li2.Clear();
                            while (true) {
                                if (id == m_ht.Root) {
                                    break;
                                }
                                li2.Add(m_ht.Label(id));
                                id = m_ht.Parent(id);
                            }
                            Reverse(li2);
                            sw.WriteLine("{1:0.00000000} ||| {0}", li2.Untokenize(this.SourceVocab), m_lni[i].Prob);
                        }
                    }
                }
            }
        }
		
		/// <summary>
		/// Swaps ends toward the middle in place; with 5 items, indices 0 and 1 swap with 4 and 3,
		/// and index 2 stays.
		/// </summary>
		private void Reverse(XList<int> li)
		{
			int	iN = li.Count;
			int	iMidOfArray = iN/2;
			int i = 0;
			int j = iN-1;
			while (i < iMidOfArray)
			{
				int	iSwap = li[i];
				li[i] = li[j];
				li[j] = iSwap;
				++i;
				--j;
			}		
		}

		/// <summary>
		/// Must follow a full counting pass: a node with no count this pass gets probability 0, and
		/// the other counts are zeroed so the next pass starts fresh.
		/// </summary>
		public void Reestimate()
		{
			// stops gathering info on source phrases
			m_fGatheredSourceCount = true;
			m_iSentence = 0;

			switch (Type)
			{
				case ModelType.Joint:
				{
					Logger.WriteLine("nonzero params: {0}", m_iNonzero);	
					// The total takes one prior per distinct pair. With VB off, a pair counted 3
					// out of a total of 10 gets 0.3.
					double fTotal = CountAdjust(this.m_fTotal, m_iNonzero);
					this.m_fTotal = 0;
					m_iNonzero = 0;
					for (int i = 0; i < m_lni.Count; ++i)
					{
						if (m_lni[i].NumCounts == 0)
						{
							m_lni[i].Prob = 0;
						}
						else
						{
							double fCount = CountAdjust(m_lni[i].NumCounts, 1);
							m_lni[i].NumCounts = 0;
							m_lni[i].Prob = fCount/fTotal;
						}
					}
					break;
				}

				case ModelType.PredictLengthThenJoint:
				{
					m_iNonzero = 0;
					List<double> lfLenProb = new List<double>();
					List<double> lfDenoms = new List<double>();

					// Length probability is a length's adjusted count over the total, with one
					// prior per length slot; index i stands for source length i+1.
					double	fNormalizer = CountAdjust(this.m_fTotal, m_lfCountsByLen.Count);
					m_fTotal = 0;
					for (int i = 0; i < m_lfCountsByLen.Count; ++i)
					{
						if (m_lfCountsByLen[i] == 0)
						{
							lfLenProb.Add(0);
							lfDenoms.Add(0);
							continue;
						}

						double fNum = CountAdjust(m_lfCountsByLen[i], 1);
						if (fNum > fNormalizer)
						{
							throw new Exception(string.Format("bad prob: num ({0}) greater than denom ({1}) for len {2}", fNum, fNormalizer, i+1));
						}
						lfLenProb.Add(fNum / fNormalizer);
						// Per-length normalizer over the pairs of that length, with one prior for
						// each distinct pair of that length.
						lfDenoms.Add(CountAdjust(m_lfCountsByLen[i], m_liNonzeroByLen[i]));
					}
					// Cleared so that InternalIncrement rebuilds the per-length lists in the next
					// pass.
					m_lfCountsByLen.Clear();
					m_liNonzeroByLen.Clear();

					for (int i = 0; i < m_lni.Count; ++i)
					{
						if (m_lni[i].NumCounts == 0)
						{
							m_lni[i].Prob = 0;
						}
						else
						{
							double	fNum = CountAdjust(m_lni[i].NumCounts, 1);
							// SourceLen holds length minus one, matching the list index. With VB
							// off, a total of 10 and length counts [6, 4], a one-word pair counted
							// 3 gets 0.6 * 3/6 = 0.3.
							int iLen = m_lni[i].SourceLen;
							fNormalizer = lfDenoms[iLen];
							
							if (fNum > fNormalizer)
							{
							throw new Exception(string.Format("bad prob: num ({0}) greater than denom ({1}) for node {2}", fNum, fNormalizer, i));
							}

							m_lni[i].NumCounts = 0;
							m_lni[i].Prob = lfLenProb[iLen] * (fNum / fNormalizer);
						}
					}
					break;
				}

				case ModelType.PredictSourceThenTarget:
				{
					m_fTotal = 0;
					m_iNonzero = 0;
					// Target nodes must be normalized before the next loop, because that loop
					// zeroes the DenomCounts and FollowerCount they read from their source node.
					for (int i = 0; i < m_lni.Count; ++i)
					{
						if (m_lni[i].NT == NodeType.Target)
						{
							if (m_lni[i].NumCounts == 0)
							{
								m_lni[i].Prob = 0;
							}
							else
							{
								int	iNodeSrc = (int)m_lni[i].SourceNode;

								double fNumerator = CountAdjust(m_lni[i].NumCounts, 1);
								// Probability of the target phrase given its source phrase: the
								// pair's count over all weight on that source, with one prior per
								// distinct follower. Values up to 1.01 pass the check, allowing
								// for rounding.
								double fNormalizer = CountAdjust(m_lni[iNodeSrc].DenomCounts, m_lni[iNodeSrc].FollowerCount);
								
								m_lni[i].NumCounts = 0;
								double p = fNumerator / fNormalizer;
								if (p < 0 || p > 1.01)
								{
									throw new Exception("bad prob!");
								}
								m_lni[i].Prob = p;
							}
						}
					}

					for (int i = 0; i < m_lni.Count; ++i)
					{
						if (m_lni[i].NT == NodeType.Source)
						{
							// Share of the phrase's corpus occurrences used as a segment, after
							// discounting. With VB off and SegDiscount 0.5, 3.5 uses out of 10
							// occurrences gives 0.3. SourceCount is not reset, since BeginSentence
							// stops refreshing it.
							double num = CountAdjust(Math.Max(1e-5, m_lni[i].NumCounts - SegDiscount), 1);
							double denom = CountAdjust(m_lni[i].SourceCount, 1);
							m_lni[i].NumCounts = m_lni[i].DenomCounts = 0;
							double p = num / denom;
							if (p < 0 || p > 1.01)
							{
								throw new Exception("bad prob! " + p + " = " + num + " / " + denom);
							}
							m_lni[i].Prob = p;
							m_lni[i].FollowerCount = 0;
						}
					}
					break;
				}

				default:
					throw new Exception("unknown update type");
			}
		}

		/// <summary>
		/// With VB on, the count plus the prior goes through exp(digamma(x)). This is roughly x
		/// minus 0.5 for large x (10 gives about 9.5) and shrinks small counts much more. With VB
		/// off, the raw count is returned.
		/// </summary>
		private double CountAdjust(double fCount, int iPriorMultiplier)
		{
			if (!VariationalBayes)
			{
				return fCount;
			}
			return ExpDigamma(fCount + (VBPrior * iPriorMultiplier));
		}

		private double ExpDigamma(double p)
		{
			// Non-positive input maps to 0 rather than being passed to digamma.
			if (p <= 0)
			{
				return 0;
			}
			else
			{
				return Math.Exp(p.Digamma());
			}
		}

		/// <summary>
		/// This function returns a chart w/ probabilities computed that represent the probability
		/// of a particular labeling of source/target words.  A complete example is given below,
		/// the following mappings occur in the model:
		///   I --> I
		///   think --> opinie
		///   therefore --> dlatego
		///   think therefore --> myśl
		///  
		/// Then, given the input sentence:
		///  think visible I think therefore I am visible
		/// 
		/// After running this function, the chart will look like:
		/// 0:think 1:visible 2:I 3:think 4:therefore 5:I 6:am 7:visible
		///         0       1   2       3           4   5  6         7---------------      
		/// 0 think											
		///   0		        sc  score for think   			
		/// 
		/// 1 visible
		///   1		        0	0	visible	0	0	0	sc	
		/// 
		/// 2 I
		///   2		        0	0	0	I	0	0	0	0	
		/// 
		/// 3 think
		///   3		        sc          0	think	0	0	0	sc	
		/// 
		/// 4 therefore
		///   4		        0	0	0	0	therefore	0	0	0	
		/// 
		/// 5 I
		///   5		        0	0	0	0	0	I	0	0	
		/// 
		/// 6 am
		///   6		        0	0	0	0	0	0	am	0	
		/// 
		/// 7 visible
		///   7		        sc          0	sc          0	sc          0	sc  visible	
		/// 
		/// sc = score
		/// </summary>
		public void Match(int iSent, List<int> liSource, List<int> liTarget, ItgChart<double> c)
		{
			// Filled only in PredictSourceThenTarget, where it holds one weight per source span,
			// indexed by start and length.
			TriangularArray<double> ta = null;
			if (Type == ModelType.PredictSourceThenTarget)
			{
				ta = SegmentationProbs(iSent, liSource);
			}

			for (int i = 0; i < liSource.Count; ++i)
			{
				int id = this.m_ht.Root;
				for (int j = i; j < liSource.Count; ++j) // first we iterate over all potential source words, producing a sequence including the <del/ins> symbol 
				{
					// Stops as soon as the prefix is missing from the trie, because no longer
					// source phrase can extend it.
					id = m_ht.Walk(id, liSource[j]);
					if (id == m_ht.Nil)
					{
						break;
					}
					double	fWeight = 1;
					if (Type == ModelType.PredictSourceThenTarget)
					{
						fWeight = ta[i, j-i+1];
					}
					// Stepping over the -1 separator reaches the target side only if some pair
					// with exactly this source phrase was counted.
					int idJoin = m_ht.Walk(id, -1);
					if (idJoin != m_ht.Nil)
					{
						for (int k = 0; k < liTarget.Count; ++k) // we now iterate over all posible target words
						{
							int idTarget = idJoin; // and throw them onto the walk through the trie
							for (int l = k; l < liTarget.Count; ++l)
							{
								idTarget = m_ht.Walk(idTarget, liTarget[l]);
								if (idTarget == m_ht.Nil)
								{
									break;
								}
								double	fProb = m_lni[idTarget].Prob * fWeight;

								if (fProb != 0)
								{
									// Chart spans are half-open: inclusive words i..j and k..l
									// become [i, j+1) and [k, l+1). Zero products are not written.
									c[i,j+1,k,l+1,0] = fProb;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns source segment weights indexed [start, length]: the raw source-node
		/// probabilities, or a normalized version when PosteriorSeg is set. tb keeps the raw values
		/// for the diagnostic dump.
		/// </summary>
		private TriangularArray<double> SegmentationProbs(int iSent, List<int> liSource)
		{
			TriangularArray<double> ta = new TriangularArray<double>(liSource.Count);
			TriangularArray<double> tb = new TriangularArray<double>(liSource.Count);
			for (int i = 0; i < liSource.Count; ++i)
			{
				int id = this.m_ht.Root;
				for (int j = i; j < liSource.Count; ++j) // first we iterate over all potential source words, producing a sequence including the <del/ins> symbol 
				{
					id = m_ht.Walk(id, liSource[j]);
					if (id == m_ht.Nil)
					{
						break;
					}
					tb[i, j-i+1] = ta[i,j-i+1] = m_lni[id].Prob;
				}
			}
			if (!PosteriorSeg)
			{
				return ta;
			}

			switch (nt)
			{
				case NormType.BrokenFwdBwd:
				{
					// Forward pass: fFwd[p] sums, over every way to cut the first p words into
					// known spans, the product of the span probabilities.
					double[]	fFwd = new double[liSource.Count + 1];
					fFwd[0] = 1;
					for (int i = 0; i < liSource.Count; ++i)
					{
						for (int j = 1; j+i <= liSource.Count; ++j)
						{
							fFwd[i+j] += fFwd[i] * ta[i,j];
						}
					}
					double fTotal = fFwd[liSource.Count];

					// Backward pass: fBwd[p] is the same sum for the words from p to the end. The
					// two totals must agree within 1%.
					double[]	fBwd = new double[liSource.Count + 1];
					fBwd[liSource.Count] = 1;
					for (int i = liSource.Count; i > 0; --i)
					{
						for (int j = i-1; j >= 0; --j)
						{
							fBwd[j] += fBwd[i] * ta[j,i-j];
						}
					}
					if (System.Math.Abs(fBwd[0] - fTotal) / System.Math.Abs(fTotal) > 0.01)
					{
						throw new Exception("bad seg calc -- fwd/bwd calc of total prob doesn't agree.");
					}

					double[]	fPosteriorSum = new double[liSource.Count + 1];
					fPosteriorSum[0] = 1;
					for (int i = 0; i < liSource.Count; ++i)
					{
						for (int j = 1; j + i <= liSource.Count; ++j)
						{
							// Posterior that a span is one segment: the forward value into it,
							// times its probability, times the backward value out of it, over the
							// total. fPosteriorSum chains these posteriors and must reach about 1.
							ta[i,j] = fFwd[i] * ta[i,j] * fBwd[i+j] / fTotal;
							fPosteriorSum[i + j] += fPosteriorSum[i] * ta[i,j];
							if (iSent <= 3 && ta[i,j] > 0.01)
							{
								Logger.WriteLine("  {0:0.00} : {1}", ta[i,j], VocabUtils.UntokenizeSublist(liSource, i, j, this.SourceVocab));
							}
						}
					}
					if (System.Math.Abs(fPosteriorSum[liSource.Count] - 1) > 0.01)
					{
						throw new Exception("bad seg posterior!");
					}
					break;
				}
				case NormType.Transducer:
				{
					// first we calculate the backward probabilities
					double[] fBwd = new double[liSource.Count+1];
					// fBwd[p] sums the products of span probabilities over all segmentations of
					// the words from p to the end.
					fBwd[liSource.Count] = 1;
					for (int i = liSource.Count; i > 0; --i)
					{
						for (int j = i-1; j >= 0; --j)
						{
							fBwd[j] += fBwd[i] * ta[j,i-j];
						}
					}
					
					// then we renormalize to make sure that probabilities sum to one	
					double[]	fPosteriorSum = new double[liSource.Count + 1];
					fPosteriorSum[0] = 1;
					for (int i = 0; i < liSource.Count; ++i)
					{
						for (int j = 1; j + i <= liSource.Count; ++j)
						{
							// Picks the next segment with local normalization. Because fBwd[i]
							// equals the sum over j of ta[i,j]*fBwd[i+j], the values from each
							// start sum to 1. For a b with p(a)=p(b)=0.5 and p(a b)=0.2, fBwd is
							// [0.45, 0.5, 1], so a gets 0.556, a b gets 0.444 and b gets 1.
							ta[i,j] = fBwd[i + j] * ta[i,j] / fBwd[i];
							// fPosteriorSum[p] is the probability of a segment boundary at p under
							// these choices, so at the sentence end it must be about 1.
							fPosteriorSum[i + j] += fPosteriorSum[i] * ta[i,j];
							if (iSent <= 3 && ta[i,j] > 0.01)
							{
								Logger.WriteLine("  {0:0.00} : {1}", ta[i,j], VocabUtils.UntokenizeSublist(liSource, i, j, this.SourceVocab));
							}
						}
					}
					if (System.Math.Abs(fPosteriorSum[liSource.Count] - 1) > 0.01)
					{
						// On failure, the raw span probabilities, the backward values and the
						// normalized chart are logged before throwing.
						Matrix<string>	lsPrint = new Matrix<string>(liSource.Count+1, liSource.Count+1);
						lsPrint[0,0] = "";
						for (int i = 0; i < liSource.Count; i++)
						{
							lsPrint[0, i+1] = lsPrint[i+1,0] = this.SourceVocab[liSource[i]];
						}
						for (int i = 0; i < liSource.Count; i++)
						{
							for (int j = 0; j < liSource.Count; ++j)
							{
								if (j < i)
								{
									lsPrint[i+1, j+1] = "";
								}
								else
								{
									lsPrint[i+1, j+1] = tb[i, j-i+1].ToString("0.00");
								}
							}
						}
						Logger.WriteLine(lsPrint.PrettyPrint());
						Logger.WriteLine();
						Logger.WriteLine("bwd:");
						StringBuilder sb = new StringBuilder();
						for (int i = 0; i < fBwd.Length; ++i)
						{
							sb.AppendFormat("  {0:0.00}", fBwd[i]);
						}
						Logger.WriteLine(sb.ToString());
						for (int i = 0; i < liSource.Count; i++)
						{
							for (int j = 0; j < liSource.Count; ++j)
							{
								if (j < i)
								{
									lsPrint[i + 1, j + 1] = "";
								}
								else
								{
									lsPrint[i+1, j+1] = ta[i, j - i + 1].ToString("0.00");
								}
							}
						}
						Logger.WriteLine(lsPrint.PrettyPrint());
						throw new Exception("bad seg posterior! " + fPosteriorSum[liSource.Count]);
					}
					break;
				}
			}
			return ta;
		}

		/// <summary>
		/// InternalIncrement ignores weights below this, including the conditional counts derived
		/// in EndSentence.
		/// </summary>
		public void SetThreshold(double fThreshold)
		{
			m_fThreshold = fThreshold;
		}

		/// <summary>
		/// Set by the first Reestimate; from then on BeginSentence stops counting source phrase
		/// occurrences.
		/// </summary>
		private bool m_fGatheredSourceCount;
		/// <summary>
		/// Counts sentences in the current pass; it is used only to limit logging.
		/// </summary>
		private int m_iSentence;
		/// <summary>
		/// Distinct pairs and total weight for this pass, used by the Joint normalizer in
		/// Reestimate.
		/// </summary>
		private int m_iNonzero;
		private double m_fTotal;
		/// <summary>
		/// Per-sentence buffers for PredictSourceThenTarget: span weights by [start, length], pair
		/// weights by half-open spans, and the sentence's word lists. IncrementPhraseCounts fills
		/// them and EndSentence drains them.
		/// </summary>
		protected TriangularArray<double> m_tfSourceCounts;
		protected ItgChart<double> m_itgTargetCounts;
		protected List<int> m_liXSrc;
		protected List<int> m_liXTgt;
		protected double m_fThreshold;

		/// <summary>
		/// Total weight and distinct pair count per source length, indexed by length minus one.
		/// </summary>
		protected List<double>	m_lfCountsByLen = new List<double>();
		protected List<int> m_liNonzeroByLen = new List<int>();

		/// <summary>
		/// Must come before each sentence's increments. In PredictSourceThenTarget it allocates
		/// fresh buffers. Until the first Reestimate it adds every source substring to the trie and
		/// counts the occurrence, which gives the denominator for segment probabilities.
		/// </summary>
		public void BeginSentence(List<int> source, List<int> target)
		{
			++m_iSentence;

			if (Type == ModelType.PredictSourceThenTarget)
			{
				m_liXSrc = source;
				m_liXTgt = target;
				m_tfSourceCounts = new TriangularArray<double>(source.Count);
				m_itgTargetCounts = new ItgChart<double>(source.Count, target.Count, 1, 0);
			}

			if (!m_fGatheredSourceCount)
			{
				for (int i = 0; i < source.Count; ++i)
				{
					int id = m_ht.Root;
					for (int j = i; j < source.Count; ++j)
					{
						id = m_ht.Add(id, source[j]);
						while (m_lni.Count <= id)
						{
							m_lni.Add(new NodeInfo());
						}
						m_lni[id].SourceCount++;
					}
				}
			}
		}

		/// <summary>
		/// pSrc and pTgt are inclusive word index ranges. In PredictSourceThenTarget, weights are
		/// posteriors, so values above 1.01 are rejected and each weight is buffered until
		/// EndSentence.
		/// </summary>
		public void IncrementPhraseCounts(List<int> source, List<int> target, Pair<int, int> pSrc, Pair<int, int> pTgt, double fWeight)
		{
			if (!MathExt.IsFinite(fWeight))
			{
				throw new Exception("non finite increment " + fWeight);
			}

			if (Type == ModelType.PredictSourceThenTarget)
			{
				if (fWeight > 1.01)
				{
					throw new Exception("Invalid weight " + fWeight);
				}
				m_tfSourceCounts[pSrc.First, pSrc.Second - pSrc.First + 1] += fWeight;
				m_itgTargetCounts[pSrc.First, pSrc.Second + 1, pTgt.First, pTgt.Second + 1, 0] += fWeight;
			}
			else
			{
				InternalIncrement(source, target, pSrc, pTgt, fWeight);
			}
		}

		private void InternalIncrement(List<int> source, List<int> target, Pair<int, int> pSrc, Pair<int, int> pTgt, double fWeight)
		{
			if (fWeight < m_fThreshold)
			{
				return;
			}
			if (pSrc.Second - pSrc.First >= m_iSourcePhraseLimit
				|| pTgt.Second - pTgt.First >= m_iTargetPhraseLimit)
			{
				return;
			}
			int iLen = pSrc.Second - pSrc.First;
			while (iLen >= m_lfCountsByLen.Count)
			{
				m_lfCountsByLen.Add(0.0);
				m_liNonzeroByLen.Add(0);
			}

			int id = m_ht.Root;
			for (int i = pSrc.First; i <= pSrc.Second; i++)
			{
				id = m_ht.Add(id, source[i]);
			}
			int idSrc = id;
			id = m_ht.Add(id, -1);
			for (int i = pTgt.First; i <= pTgt.Second; i++)
			{
				id = m_ht.Add(id, target[i]);
			}
			while (m_lni.Count <= id)
			{
				m_lni.Add(new NodeInfo());
			}
			// A pair's first weight in a pass counts it once as a distinct pair, as a follower of
			// its source and within its length; Reestimate uses these counts as prior multipliers.
			if (m_lni[id].NumCounts == 0)
			{
				m_iNonzero++;
				++m_lni[idSrc].FollowerCount;
				++m_liNonzeroByLen[iLen];
			}
			m_lni[id].NumCounts += fWeight;
			m_lni[idSrc].DenomCounts += fWeight;
			m_lni[id].SourceNode = idSrc;
			m_lni[id].NT = NodeType.Target;
			m_lni[idSrc].NT = NodeType.Source;
			m_lni[id].SourceLen = (sbyte)iLen;

			m_fTotal += fWeight;
			m_lfCountsByLen[iLen] += fWeight;
		}

		public void EndSentence()
		{
			if (Type == ModelType.PredictSourceThenTarget)
			{
				// For each source span with buffered weight, adds that weight, capped at 1, as
				// segment uses. Each pair weight is then divided by it, giving a distribution over
				// target spans that must sum to 1: span weight 0.5 with pair weights 0.3 and 0.2
				// gives 0.6 and 0.4.
				for (int i = 0; i < m_liXSrc.Count; ++i)
				{
					int id = m_ht.Root;
					for (int j = i; j < m_liXSrc.Count; ++j)
					{
						id = m_ht.Add(id, m_liXSrc[j]);
						double dWeight = m_tfSourceCounts[i, j-i+1];
						if (dWeight == 0)
						{
							continue;
						}
						while (m_lni.Count <= id)
						{
							m_lni.Add(new NodeInfo());
						}
						m_lni[id].NumCounts += Math.Min(dWeight, 1);
						if (m_iSentence <= 0)
						{
							Logger.WriteLine("{0} // {1:0.000}", VocabUtils.UntokenizeSublist(m_liXSrc, i, j - i + 1, SourceVocab), dWeight);
						}
						double fOutCheck = 0;
						for (int k = 0; k < m_liXTgt.Count; ++k)
						{
							for (int l = k; l < m_liXTgt.Count; ++l)
							{
								double dCount = m_itgTargetCounts[i, j + 1, k, l + 1, 0] / dWeight;
								fOutCheck += dCount;
								InternalIncrement(m_liXSrc, m_liXTgt, new Pair<int, int>(i, j), new Pair<int, int>(k, l), dCount);
								if (m_iSentence <= 0)
								{
									Logger.WriteLine("   {0} --> {1} // {2:0.000}",
										VocabUtils.UntokenizeSublist(this.m_liXSrc, i, j - i + 1, SourceVocab),
										VocabUtils.UntokenizeSublist(this.m_liXTgt, k, l - k + 1, TargetVocab),
										dCount);
								}
							}
						}
						if (Math.Abs(fOutCheck - 1) > 0.01)
						{
							throw new Exception("bad prob set... " + fOutCheck);
						}
					}
				}
			}
		}
	}

}
