/*
 * Finds word orderings of a fixed set of word IDs that a language model scores highly, using log10
 * n-gram probabilities. Each Candidate is an immutable partial ordering linked to its prefix; its
 * Score adds the log-probability of the words placed so far to a future-cost estimate for the
 * words still uncovered, which a Source computes once per search. Three drivers grow candidates
 * one word at a time through Candidate.Extensions: a pruned beam search, a branch-and-bound search
 * for the single best complete ordering, and an unpruned beam search. ByteBuffer is a growable
 * byte list with little-endian appends.
 */
using System;
using System.Collections;

namespace Common.LanguageModeling
{
	public class OrderingBeamSearch
	{
		public OrderingBeamSearch(ILanguageModel ilm)
		{
			LanguageModel = ilm;
		}

		/// <summary>
		/// When false, WriteLine drops every message, so the searches log nothing.
		/// </summary>
		public bool DebugOut;

		public ILanguageModel LanguageModel;

		/// <summary>
		/// Runs exactly rgi.Length rounds, one word per round, so the survivors all cover every
		/// word; extensions scoring below dBound are never queued.
		/// </summary>
		public System.Collections.Generic.List<Candidate> BoundedBestOrderings(int [] rgi, System.Collections.Generic.IComparer<Candidate> comp, double dBound, int iBeamSize)
		{
			Common.Collections.FixedSizePrioQueue<Candidate> candidatesPrev = new Common.Collections.FixedSizePrioQueue<Candidate>(iBeamSize);
			Common.Collections.FixedSizePrioQueue<Candidate> candidatesNew = new Common.Collections.FixedSizePrioQueue<Candidate>(iBeamSize);

			Source s = new Source(rgi, LanguageModel);
			Candidate candInitial = new Candidate(s);
			candidatesPrev.Enqueue(candInitial);

			for (int iLen = 0; iLen < rgi.Length; iLen++)
			{
				double d1 = candidatesPrev.Count > 0 ? candidatesPrev.PeekAtBest().Score : 0;
				double d2 = candidatesPrev.Count > 0 ? candidatesPrev.PeekAtWorst().Score : 0;
				WriteLine(System.String.Format("candidates of length {0:0000} best={1:0.00} worst={2:0.00} count={3}", iLen, d1, d2, candidatesPrev.Count));
				while (candidatesPrev.Count > 0)
				{
					Candidate c = candidatesPrev.PopBest();
					foreach (Candidate cNext in c.Extensions)
					{
						if (cNext.Score >= dBound)
							candidatesNew.Enqueue(cNext);
					}
				}
				// Popping emptied candidatesPrev, so after the swap the next round starts with an
				// empty candidatesNew without a Clear.
				Common.Collections.FixedSizePrioQueue<Candidate> swap = candidatesPrev; candidatesPrev = candidatesNew; candidatesNew = swap;
			}
			System.Collections.Generic.List<Candidate> l = new System.Collections.Generic.List<Candidate>(candidatesPrev.Count);
			while (candidatesPrev.Count > 0)
				l.Add(candidatesPrev.PopBest());
			return l;
		}

		/// <summary>
		/// Pops the highest-scoring candidate first; the first complete ordering found raises
		/// dBound to its score, and any later candidate or extension below that bound is dropped.
		/// Returns the best complete candidate, or null if none was reached.
		/// </summary>
		public Candidate BranchBoundSearch(int [] rgi) 
		{
			Common.Collections.FixedSizePrioQueue<Candidate> candidates = new Common.Collections.FixedSizePrioQueue<Candidate>(1000000);
			
			Source s = new Source(rgi, LanguageModel);
			Candidate candInitial = new Candidate(s);
			candidates.Enqueue(candInitial);
			
			Candidate cBest = null;
			double dBound = double.MinValue;
			while (candidates.Count > 0)
			{
				Candidate c = candidates.PopBest();

				if (c.Score >= dBound)
				{
					if (c.Complete)
					{
						// Strict comparison keeps the earliest-found ordering among equal scores.
						if (cBest == null || c.Score > cBest.Score)
						{
							cBest = c;
							dBound = cBest.Score;
						}
					}
					else
					{
						foreach (Candidate cNext in c.Extensions)
						{
							if (cNext.Score >= dBound)
								candidates.Enqueue(cNext);
						}
					}
				}
			}	
			return cBest;
		}

		/// <summary>
		/// Unlike BoundedBestOrderings, every extension is queued; only the queue capacity of 100
		/// and comp limit the beam.
		/// </summary>
		public System.Collections.Generic.List<Candidate> BestOrderings(int[] rgi, System.Collections.Generic.IComparer<Candidate> comp)
		{
			Common.Collections.FixedSizePrioQueue<Candidate> candidatesPrev = new Common.Collections.FixedSizePrioQueue<Candidate>(100, comp);
			Common.Collections.FixedSizePrioQueue<Candidate> candidatesNew = new Common.Collections.FixedSizePrioQueue<Candidate>(100, comp);

			Source s = new Source(rgi, LanguageModel);
			Candidate candInitial = new Candidate(s);
			candidatesPrev.Enqueue(candInitial);

			for (int iLen = 0; iLen < rgi.Length; iLen++)
			{
				int i = 0;
				// The foreach reads candidatesPrev without emptying it, which is why candidatesNew
				// must be cleared after the swap.
				foreach (Candidate c in candidatesPrev)
				{
					if (++i <= 10)
						WriteLine(c.ToString());
					foreach (Candidate cNext in c.Extensions)
					{
						candidatesNew.Enqueue(cNext);
					}
				}
				WriteLine("===============");
				Common.Collections.FixedSizePrioQueue<Candidate> swap = candidatesNew; candidatesNew = candidatesPrev; candidatesPrev = swap;
				candidatesNew.Clear();
			}
			System.Collections.Generic.List<Candidate> l = new System.Collections.Generic.List<Candidate>(candidatesPrev.Count);
			while (candidatesPrev.Count > 0)
			{
				l.Add(candidatesPrev.PopBest());
				if (l.Count <= 10)
					WriteLine(l[l.Count-1].ToString());
			}
			WriteLine("===============");
			return l;
		}

		private void WriteLine(string s)
		{
			if (!DebugOut)
				return;
			Common.Utils.Logger.WriteLine(s);
		}

		public interface IFutureCost
		{
			void Initialize(Source s);
			double TotalFutureCost { get; }
			/// <summary>
			/// Scores are log10 probabilities, so costs are zero or negative and closer to zero is
			/// better.
			/// </summary>
			double FutureCost(int i); // future cost of 'i', including i itself
		}
		
		/// <summary>
		/// Estimates each word by its unigram log10 probability alone, independent of which words
		/// precede it.
		/// </summary>
		public class SimpleFutureCost : IFutureCost
		{
			public void Initialize(Source s)
			{
				m_source = s;
				m_dTotal = 0;
				m_rgd = new double[m_source.Length];
			    int [] rgi = new int[1];
				for (int i = 0; i < m_source.Length; i++)
				{
				    rgi[0] = m_source.Words[i];
					double d = Math.Log10(m_source.LanguageModel.NGramProbability(rgi));
					m_rgd[i] = d;
					m_dTotal += d;
				}
			}

			protected Source m_source;
			protected double m_dTotal;
			protected double [] m_rgd;

			public double TotalFutureCost { get { return m_dTotal; } }
			public double FutureCost(int i) { return m_rgd[i]; }
		}

		/// <summary>
		/// Estimates each word by the best probability it can reach given any context built from
		/// the other words, so the estimate is never below what an actual ordering can give that
		/// word.
		/// </summary>
		[CLSCompliant(false)]
		public class AdmissibleFutureCost : IFutureCost
		{
			public void Initialize(Source s)
			{
				ILanguageModel lm = s.LanguageModel;
				m_dTotal = 0;
				m_rgdCost = new double[s.Length];
				int iN = lm.NGramOrder;
 				// The word sits in the last slot and context words are filled leftward by the
 				// private BestCost; the bitmask marks the word as used so it is not chosen as its
 				// own context.
 				int[] rgi = new int[iN];
				Common.Collections.Bitmask b = new Common.Collections.Bitmask();
				for (int i = 0;  i < s.Length; i++)
				{
					rgi[iN-1] = s.Words[i];
					b[i] = true;
					m_rgdCost[i] = Math.Log10(BestCost(s, lm, rgi, 1, iN, b));
					b[i] = false;
					m_dTotal += m_rgdCost[i];
				}
			}

			protected double m_dTotal;
			protected double [] m_rgdCost;
			public double TotalFutureCost { get { return m_dTotal; } }
			public double FutureCost(int i) { return m_rgdCost[i]; }
			/// <summary>
			/// Sums, over uncovered words, the log10 of the larger of the best probability from
			/// other-word contexts and the probability after rgiContext; rgiContext fills rgi from
			/// slot 0, leaving the last slot for the word.
			/// </summary>
			public double BestCost(Source s, ILanguageModel lm, Common.Collections.Bitmask b, int[] rgiContext)
			{
				double d = 0; 
				int iN = lm.NGramOrder;
 				int[] rgi = new int[iN];
				for (int i = 0;  i < s.Length; i++)
				{
					if (!b[i])
					{
						rgi[iN-1] = s.Words[i];
						b[i] = true;
						double dTmp = BestCost(s, lm, rgi, 1, iN, b);
						rgiContext.CopyTo(rgi, 0);
						dTmp = Math.Max(dTmp, lm.NGramProbability(rgi));
						d += Math.Log10(dTmp);
						b[i] = false;
					}
				}
				return d;
			}
			/// <summary>
			/// rgi holds iLen known words at its right end and iMaxLen-iLen free slots on the left.
			/// With order 3, a word w starts as rgi[2]; one step places an unused word x in rgi[1]
			/// to score x w, and the next fills rgi[0]. Each used word is marked in b and unmarked
			/// after its branch, so the mask returns to its entry state.
			/// </summary>
			private double BestCost(Source s, ILanguageModel lm, int [] rgi, int iLen, int iMaxLen, Common.Collections.Bitmask b)
			{
				double d = lm.NGramProbability(rgi, iMaxLen-iLen, iLen);
				if (iLen == iMaxLen)
					return d;
				if (lm.LongestKnownContextSuffix(rgi, iMaxLen-iLen, iLen) < iLen)
					return d; // this is the longest context prediction, no point in extending
				iLen++;
				for (int i = 0;  i < s.Length; i++)
				{
					if (!b[i])
					{
						b[i] = true;
						rgi[iMaxLen-iLen] = s.Words[i];
						d = Math.Max(d, BestCost(s, lm, rgi, iLen, iMaxLen, b));
						b[i] = false;
					}
				}
				return d;
			}
		}

		public class Source
		{
			public ILanguageModel LanguageModel;
			public OrderingBeamSearch.IFutureCost FutureCost;
			public int[] Words;

			/// <summary>
			/// Words is copied so later changes to the caller's array do not affect the search, and
			/// must be set before Initialize, which reads Length and Words.
			/// </summary>
			public Source(int [] rgi, ILanguageModel ilm)
			{
				this.LanguageModel = ilm;
				Words = (int[])rgi.Clone();
				FutureCost = new AdmissibleFutureCost();
				FutureCost.Initialize(this);
			}

			public int Length { get { return Words.Length; } }

			public double InitalFutureCost()
			{
				return FutureCost.TotalFutureCost;
			}

			[CLSCompliant(false)]
			public double ComputeFutureCost(Common.Collections.Bitmask bitmask, int[] rgiContext, int iNewCoverage, double dOldCost)
			{
				return dOldCost - FutureCost.FutureCost(iNewCoverage);
			}
		}

		/// <summary>
		/// Reverses natural order, so the larger of two items compares as smaller.
		/// </summary>
		public class AntiComparer<T> : System.Collections.Generic.IComparer<T>
			where T : System.IComparable<T>
		{
			public int Compare(T x, T y)
			{
				return y.CompareTo(x);
			}
		}

		public class Candidate : System.IComparable<Candidate>, System.IComparable
		{
			private Candidate m_candidatePrefix;
			/// <summary>
			/// -1 marks the root candidate that has placed no word; ScoreUpdate and
			/// TargetStringHelper stop their walk back through prefixes there.
			/// </summary>
			private int m_iCur = -1;
			private Source m_source;
			private Common.Collections.Bitmask m_bitmask;
			private double m_dScore;
			private double m_dFutureCost;
			/// <summary>
			/// The last NGramOrder-1 word IDs placed, oldest first, starting as begin-boundary
			/// markers.
			/// </summary>
			private int [] m_rgiContext;

			public Candidate(Source s)
			{
				m_iCur = -1;
				m_candidatePrefix = null;
				m_source = s;
				m_bitmask = new Common.Collections.Bitmask();
				m_dScore = 0;
				m_dFutureCost = m_source.InitalFutureCost();
				m_rgiContext = new int[s.LanguageModel.NGramOrder-1];
				for (int i = 0; i < m_rgiContext.Length; i++) m_rgiContext[i] = s.LanguageModel.BeginBoundaryMarkerID;
			}

			protected Candidate(Candidate c, int iNext)
			{
				m_iCur = iNext;
				m_candidatePrefix = c;
				m_source = c.m_source;
				// The bitmask is copied so sibling extensions of one parent never share coverage.
				m_bitmask = new Common.Collections.Bitmask(c.m_bitmask);
				m_bitmask[iNext] = true;
				// ScoreUpdate walks back from this candidate, so m_iCur, m_candidatePrefix and
				// m_source must be set before this line.
				m_dScore = c.m_dScore + ScoreUpdate();
				m_rgiContext = (int[])c.m_rgiContext.Clone();
				for (int i = 0; i < m_rgiContext.Length-1; i++)
					m_rgiContext[i] = m_rgiContext[i+1];
				m_rgiContext[m_rgiContext.Length-1] = m_source.Words[iNext];
				m_dFutureCost = m_source.ComputeFutureCost(m_bitmask, m_rgiContext, iNext, c.m_dFutureCost);
		}

			/// <summary>
			/// Builds the n-gram ending at this candidate's word by walking back through prefixes,
			/// padding with begin markers. With order 3 and placed words a then b, rgiTmp is
			/// &lt;s&gt; a b.
			/// </summary>
			protected double ScoreUpdate()
			{
				int [] rgiTmp = new int[m_source.LanguageModel.NGramOrder];
				Candidate c = this;
				int k = rgiTmp.Length-1;
				while (c.Pos != -1 && k >= 0)
				{
					rgiTmp[k--] = m_source.Words[c.Pos];
					c = c.Prefix;
				}
				while (k >= 0)
					rgiTmp[k--] = m_source.LanguageModel.BeginBoundaryMarkerID;
				return Math.Log10(m_source.LanguageModel.NGramProbability(rgiTmp));
			}

			public System.Collections.Generic.IEnumerable<Candidate> Extensions 
			{
				get 
				{
					// Lazily yields one new candidate per uncovered word, in index order.
					for (int i = 0; i < m_source.Length; i++)
					{
						if (!m_bitmask[i])
							yield return new Candidate(this, i);
					}
				}
			}

			public double Score
			{
				get { return m_dScore + m_dFutureCost; }
			}
			
			public int Pos
			{
				get { return m_iCur; }
			}

			public bool Complete 
			{
				get { return m_bitmask.AllBitsOn(m_source.Length); }
			}

			public Candidate Prefix
			{
				get { return m_candidatePrefix; }
			}

			public override string ToString()
			{
				if (m_dFutureCost != 0)
					return String.Format("{0:0.000}={1:0.00}+{2:0.00}\t{3}", Score, m_dScore, m_dFutureCost, TargetString);
				return String.Format("{0:0.000}\t{1}", Score, TargetString);
			}
			
			public string TargetString
			{
				get
				{
					System.Text.StringBuilder sb = new System.Text.StringBuilder();
					TargetStringHelper(sb);
					return sb.ToString();
				}
			}
			
			/// <summary>
			/// Returns whether anything was written, so a space goes only between two words and
			/// never before the first.
			/// </summary>
			protected bool TargetStringHelper(System.Text.StringBuilder sb)
			{
				if (Pos == -1)
					return false;

				if (Prefix.TargetStringHelper(sb))
					sb.Append(' ');
				sb.Append(m_source.LanguageModel.Vocab[m_source.Words[Pos]]);
				return true;
			}
			
			/// <summary>
			/// Higher Score compares as greater.
			/// </summary>
			public int CompareTo(Candidate other)
			{
				return System.Math.Sign(Score - other.Score);
			}

			public int CompareTo(object obj) 
			{  
				// Anything that is not a Candidate, including null, sorts before every candidate.
				if (!(obj is Candidate))
					return -1;

				return CompareTo((Candidate)obj); 
			}
		}
	}

	internal class ByteBuffer 
	{
		public ByteBuffer()
		{
			m_cb = new Common.Collections.ChunkedArray<byte>(1024); 
		}
		/// <summary>
		/// Writes the four bytes of i lowest first, whatever the platform byte order.
		/// </summary>
		public void Append(int i)
		{
			m_cb.Add((byte)((int)(i        ) & 0xff));
			m_cb.Add((byte)((int)(i >> 0x08) & 0xff));
			m_cb.Add((byte)((int)(i >> 0x10) & 0xff));
			m_cb.Add((byte)((int)(i >> 0x18) & 0xff));
		}
		/// <summary>
		/// Each char becomes two bytes, low byte first.
		/// </summary>
		public void Append(char[] chars)
		{
			for (int i = 0; i < chars.Length; i++)
			{
				char c = chars[i];
				m_cb.Add((byte)((int)(c      ) & 0xff));
				m_cb.Add((byte)((int)(c >> 8 ) & 0xff));
			}
		}
		/// <summary>
		/// Appends i zero bytes; zero or negative i appends nothing.
		/// </summary>
		public void AppendSpace(int i)
		{
			while (i-->0) m_cb.Add((byte)0);
		}
		/// <summary>
		/// Overwrites four bytes starting at iPos, in the byte order BitConverter uses on this
		/// platform.
		/// </summary>
		public void Write(int iPos, int iValue)
		{
			byte [] rgb = BitConverter.GetBytes(iValue);
			for (int i = 0; i < rgb.Length; i++) m_cb[iPos + i] = rgb[i];
		}
		
		public int Length { get { return m_cb.Count; } }
		
		public byte [] GetBytes() 
		{ 
			byte [] rgb = new byte[m_cb.Count];
			for(int i = 0; i < m_cb.Count; i++) rgb[i] = m_cb[i];
			return rgb;
		}

		private Common.Collections.ChunkedArray<byte> m_cb;
	}
}
