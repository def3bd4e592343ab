/*
 * Holds a sentence pair as source and target token lists plus a list of phrase brackets, each
 * pairing a half-open source range with a half-open target range. Brackets come from word links
 * grouped with a disjoint-set forest, from a tab-separated text record, or from AddBracket, and
 * the list is re-sorted after each of these. Write emits the record format the TextReader
 * constructor parses, so Enum can stream back what Write produced. Compare scores these brackets
 * against a gold alignment in both directions, and IsWellFormed checks that the brackets tile both
 * sentences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Common.Collections;
using Common.LinearAlgebra;

namespace Common.MT.WordAlignment
{
	public class PhraseAlignment
	{
		protected List<string> m_lsSource = null;
		protected List<string> m_lsTarget = null;
		/// <summary>
		/// Kept sorted by Bracket.CompareTo; CompareOneDir walks two of these lists in step and
		/// depends on that order.
		/// </summary>
		protected List<Bracket> m_lb = null;
		
		public PhraseAlignment(IEnumerable<string> source, IEnumerable<string> target)
		{
			m_lsSource = new List<string>(source);
			m_lsTarget = new List<string>(target);
			m_lb = new List<Bracket>();
		}

		public PhraseAlignment(WordAlignedPair wap)
		{
			int cSource = wap.SourceTokens;
			int cTarget = wap.TargetTokens;
			m_lsSource = new List<string>(cSource);
			for (int i = 0; i < cSource; i++)
				m_lsSource.Add(wap.Source(i));
			m_lsTarget = new List<string>(cTarget);
			for (int i = 0; i < cTarget; i++)
				m_lsTarget.Add(wap.Target(i));

			// One forest spans both sides: source token s is element s and target token t is
			// element cSource + t, so with 3 source tokens target token 1 is element 4.
			DisjointSetForest dsf = new DisjointSetForest(cSource + cTarget);
			foreach (WordAlignedPair.Association a in wap.Associations)
			{
				// Only sure bidirectional links join sets; probable links and links with an
				// unaligned end (-1) are ignored.
				if (a.Type == WordAlignedPair.AssociationType.Bidi && !a.Probable && a.Source != -1 && a.Target != -1)
				{
					dsf.Union(a.Source, a.Target + cSource);
				}
			}

			// Union nearby words that are in the same set
			bool bDone;
			// Closes gaps: if tokens i and j on one side share a set, every token between them
			// joins it, making each set contiguous per side. A union can pull two far-apart tokens
			// into one set, so passes repeat until Union reports no change; e.g. source 0 and 2
			// linked to one target word also pulls in source 1.
			do
			{
				bDone = false;
				for (int i = 0; i < cSource; i++)
				{
					for (int j = i + 2; j < cSource; j++)
					{
						if (dsf.Find(i) == dsf.Find(j))
						{
							for (int k = i + 1; k < j; k++)
							{
								if (dsf.Union(i, k))
									bDone = true;
							}
						}
					}
				}
				for (int i = 0; i < cTarget; i++)
				{
					for (int j = i + 2; j < cTarget; j++)
					{
						if (dsf.Find(cSource + i) == dsf.Find(cSource + j))
						{
							for (int k = i + 1; k < j; k++)
							{
								if (dsf.Union(cSource + i, cSource + k))
									bDone = true;
							}
						}
					}
				}
			} while (bDone);

			// Make a map of tight ranges on the source and target sides
			List<Pair<Range<int>, Range<int>>> lpr = new List<Pair<Range<int>, Range<int>>>(cSource + cTarget);
			// One range pair per forest index; only indices returned by Find collect positions,
			// the rest stay empty and are skipped below.
			for (int i = 0; i < cSource + cTarget; i++)
				lpr.Add(new Pair<Range<int>, Range<int>> (new Range<int>(), new Range<int>()));
			for (int i = 0; i < cSource; i++)
			{
				// Element i is in the set at index dsf.Find(i)
				lpr[dsf.Find(i)].First.Add(i);
			}
			for (int i = 0; i < cTarget; i++)
			{
				// Element i is in the set at index dsf.Find(i)
				lpr[dsf.Find(cSource + i)].Second.Add(i);
			}

			// Each non-empty area is a Bracket
			m_lb = new List<Bracket>();
			// Min/Max become half-open by adding 1 to Max, and an empty side becomes 0,0; e.g. an
			// unlinked source word 4 yields Bracket(4, 5, 0, 0).
			for (int i = 0; i < cSource + cTarget; i++)
				if (!lpr[i].First.Empty || !lpr[i].Second.Empty)
					m_lb.Add(new Bracket(
						lpr[i].First.Empty  ? 0 : lpr[i].First.Min, lpr[i].First.Empty  ? 0 : lpr[i].First.Max + 1,
						lpr[i].Second.Empty ? 0 : lpr[i].Second.Min, lpr[i].Second.Empty ? 0 : lpr[i].Second.Max + 1));
			m_lb.Sort();
		}

		/// <summary>
		/// Lazily yields one record per iteration until end of stream; the file stays open until
		/// the enumeration ends or is disposed.
		/// </summary>
		public static IEnumerable<PhraseAlignment> Enum(string sFilename)
		{
			using (StreamReader sr = new StreamReader(sFilename))
			{
				while (!sr.EndOfStream)
					yield return new PhraseAlignment(sr);
			}
		}

		/// <summary>
		/// Reads one record: a "SRC:" line, a "TGT:" line, a "Phrases:" line with the bracket count
		/// N, N bracket lines, then "===". Any header mismatch throws from EnsureEquals.
		/// </summary>
		public PhraseAlignment(TextReader sr)
		{
			string [] line = sr.ReadLine().Split('\t');
			EnsureEquals(line[0], "SRC:");
			m_lsSource = new List<string>(line.Length - 1);
			for (int i = 1; i < line.Length; i++)
				m_lsSource.Add(line[i]);
			line = sr.ReadLine().Split('\t');
			EnsureEquals(line[0], "TGT:");
			m_lsTarget = new List<string>(line.Length - 1);
			for (int i = 1; i < line.Length; i++)
				m_lsTarget.Add(line[i]);
			line = sr.ReadLine().Split('\t');
			EnsureEquals(line[0], "Phrases:");
			int cBrackets = int.Parse(line[1]);
			m_lb = new List<Bracket>(cBrackets);
			for (int i = 0; i < cBrackets; i++)
			{
				line = sr.ReadLine().Split('\t');
				// Field 0 is skipped because Write starts each bracket line with a tab, leaving it
				// empty.
				m_lb.Add(new Bracket(int.Parse(line[1]), int.Parse(line[2]), int.Parse(line[3]), int.Parse(line[4])));
			}
			m_lb.Sort();
			EnsureEquals(sr.ReadLine(), "===");
		}

		/// <summary>
		/// p is the text read and p_2 the text expected.
		/// </summary>
		private void EnsureEquals(string p, string p_2)
		{
			if (p != p_2)
				throw new Exception(String.Format("Expecting string {0}; got {1}", p_2, p));
		}

		public void Write(TextWriter sw)
		{
			sw.Write("SRC:");
			foreach (string s in m_lsSource)
				sw.Write("\t{0}", s);
			sw.WriteLine();
			sw.Write("TGT:");
			foreach (string s in m_lsTarget)
				sw.Write("\t{0}", s);
			sw.WriteLine();
			sw.WriteLine("Phrases:\t{0}", m_lb.Count);
			foreach (Bracket b in m_lb)
				sw.WriteLine("\t{0}\t{1}\t{2}\t{3}", b.SourceBegin, b.SourceEnd, b.TargetBegin, b.TargetEnd);
			sw.WriteLine("===");
		}

		// This next complicated function allows for errors that are a little off. i.e. the
		// phrase pairs don't line up but are the same English phrase.
		enum BracketCompare {Equal, Subsumed, Overlap, Disagree}
		public class Eval
		{
			/// <summary>
			/// Both Precision and Recall use the candidate Agree count; FMeasure is their harmonic
			/// mean, e.g. P = 0.5 and R = 1 give 1 / (0.5 * (2 + 1)) = 0.667. With zero totals
			/// these doubles come out NaN or infinite rather than throwing.
			/// </summary>
			public double Precision { get { return (double)CandidateNumbers.Agree / CandidateNumbers.Total; } }
			public double Recall { get { return (double)CandidateNumbers.Agree / ReferenceNumbers.Total; } }
			public double FMeasure { get { return 1.0 / (0.5 * (1.0 / Precision + 1.0 / Recall)); } }

			public EvalOneDir CandidateNumbers = new EvalOneDir();
			public EvalOneDir ReferenceNumbers = new EvalOneDir();

			/// <summary>
			/// Summing per-sentence counts first lets corpus-level ratios be read from one Eval.
			/// </summary>
			public void Add(Eval e)
			{
				CandidateNumbers.Add(e.CandidateNumbers);
				ReferenceNumbers.Add(e.ReferenceNumbers);
			}

			public override string ToString()
			{
				StringBuilder sb = new StringBuilder();
				sb.AppendFormat("Precision = {0,6:0.00}", Precision * 100);
				sb.AppendLine();
				sb.AppendFormat("Recall    = {0,6:0.00}", Recall * 100);
				sb.AppendLine();
				sb.AppendFormat("FMeasure  = {0,6:0.00}", FMeasure * 100);
				sb.AppendLine();
				sb.AppendFormat("CDT : {0}", CandidateNumbers.ToString());
				sb.AppendLine();
				sb.AppendFormat("REF : {0}", ReferenceNumbers.ToString());
				sb.AppendLine();
				sb.AppendFormat("^^ {0:0.00} {1:0.00} {2:0.00} {3} {4}", Precision * 100, Recall * 100, FMeasure * 100,
					CandidateNumbers.ShortString(), ReferenceNumbers.ShortString());
				return sb.ToString();
			}

		}
		public class EvalOneDir
		{
			public int Agree = 0;
			public int Subsumed = 0;
			public int Overlapped = 0;
			public int Disagreed = 0;
			public int Total = 0;
			public void Add(EvalOneDir e)
			{
				Agree += e.Agree;
				Subsumed += e.Subsumed;
				Overlapped += e.Overlapped;
				Disagreed += e.Disagreed;
				Total += e.Total;
			}
			public override string ToString()
			{
				// Each count is shown as a percentage of Total; e.g. Total 40 gives div 0.4, so
				// Agree 10 prints 25.00.
				double div = Total / 100.0;
				return String.Format("agree={0,6:0.00} subsumed={1,6:0.00} overlapped={2,6:0.00} disagreed={3,6:0.00}",
					Agree / div, Subsumed / div, Overlapped / div, Disagreed / div);
			}
			public object ShortString()
			{
				double div = Total / 100.0;
				return String.Format("{0:0.00} {1:0.00} {2:0.00} {3:0.00}",
					Agree / div, Subsumed / div, Overlapped / div, Disagreed / div);
			}
		}
		/// <summary>
		/// Candidate numbers rate this alignment's brackets against the gold ones; reference
		/// numbers rate the gold brackets against these.
		/// </summary>
		public Eval Compare(PhraseAlignment paGold)
		{
			Eval e = new Eval();
			e.CandidateNumbers.Add(CompareOneDir(paGold));
			e.ReferenceNumbers.Add(paGold.CompareOneDir(this));
			return e;
		}
		/// <summary>
		/// Walks both sorted lists in one pass, and iOther only moves forward. For each of our
		/// brackets it skips other brackets ending at or before our source start, then folds in
		/// other brackets until one reaches our source end, so the other's brackets must extend at
		/// least that far.
		/// </summary>
		private EvalOneDir CompareOneDir(PhraseAlignment paOther)
		{
			EvalOneDir e = new EvalOneDir();
			// for each bracket in the other, need to chew one or more of our brackets
			// need to know the bracket count
			e.Total = m_lb.Count;
			int iOther = 0;
			for (int iThis = 0; iThis < m_lb.Count; iThis++)
			{
				Bracket bThis = m_lb[iThis];
				Bracket bOther = paOther.m_lb[iOther];

				// skip other until first other bracket could matter to this one
				while (bOther.SourceEnd <= bThis.SourceBegin)
					bOther = paOther.m_lb[++iOther];

				BracketCompare bc = CompareBrackets(bThis, bOther);
				// While the "other" one has more bracket that might intersect this one,
				// combine the comparisons
				while (bOther.SourceEnd < bThis.SourceEnd)
					bc = CombineCompares(bc, CompareBrackets(bThis, bOther = paOther.m_lb[++iOther]));

				switch (bc)
				{
					case BracketCompare.Equal:
						e.Agree++;
						break;
					case BracketCompare.Subsumed:
						e.Subsumed++;
						break;
					case BracketCompare.Overlap:
						e.Overlapped++;
						break;
					case BracketCompare.Disagree:
						e.Disagreed++;
						break;
				}
			}
			return e;
		}

		/// <summary>
		/// Several other brackets that give the same verdict keep it; any mix counts as Overlap.
		/// </summary>
		private BracketCompare CombineCompares(BracketCompare bc1, BracketCompare bc2)
		{
			if (bc1 == bc2)
				return bc1;
			return BracketCompare.Overlap;
		}

		/// <summary>
		/// Tests run from strictest to loosest, so the first match wins; e.g. ours (1,2,0,1)
		/// against other (0,3,0,2) is not equal but lies inside on both sides, giving Subsumed.
		/// </summary>
		private BracketCompare CompareBrackets(Bracket bThis, Bracket bOther)
		{
			if (bThis.SourceBegin == bOther.SourceBegin &&
				bThis.SourceEnd == bOther.SourceEnd &&
				bThis.TargetBegin == bOther.TargetBegin &&
				bThis.TargetEnd == bOther.TargetEnd)
				return BracketCompare.Equal;
			if ((bThis.SourceBegin >= bOther.SourceBegin && bThis.SourceEnd <= bOther.SourceEnd) &&
				(bThis.TargetBegin >= bOther.TargetBegin && bThis.TargetEnd <= bOther.TargetEnd))
				return BracketCompare.Subsumed;
			if (RangesOverlap(bThis.SourceBegin, bThis.SourceEnd, bOther.SourceBegin, bOther.SourceEnd) &&
				RangesOverlap(bThis.TargetBegin, bThis.TargetEnd, bOther.TargetBegin, bOther.TargetEnd))
				return BracketCompare.Overlap;
			return BracketCompare.Disagree;
		}

		/// <summary>
		/// Half-open ranges overlap when the larger start is below the smaller end; [0,2) and [2,4)
		/// give 2 &lt; 2, so they do not.
		/// </summary>
		private bool RangesOverlap(int iLow1, int iHigh1, int iLow2, int iHigh2)
		{
			int iMax = Math.Max(iLow1, iLow2);
			int iMin = Math.Min(iHigh1, iHigh2);
			return iMax < iMin;
		}

		/// <summary>
		/// Every bracket must be non-empty and inside both sentences, and every token on each side
		/// must be covered by exactly one bracket. A bracket with an empty side, such as (4,5,0,0)
		/// from an unlinked word, fails ValidRange, so such alignments are not well formed.
		/// </summary>
		public bool IsWellFormed
		{
			get
			{
				byte [] btSource = new byte[m_lsSource.Count];
				byte[] btTarget = new byte[m_lsTarget.Count];

				foreach (Bracket b in m_lb)
				{
					if (!ValidRange(b.SourceBegin, b.SourceEnd, 0, m_lsSource.Count) ||
						!ValidRange(b.TargetBegin, b.TargetEnd, 0, m_lsTarget.Count))
						return false;
					for (int i = b.SourceBegin; i < b.SourceEnd; i++)
						btSource[i]++;
					for (int i = b.TargetBegin; i < b.TargetEnd; i++)
						btTarget[i]++;
				}
				for (int i = 0; i < m_lsSource.Count; i++)
					if (btSource[i] != 1)
						return false;
				for (int i = 0; i < m_lsTarget.Count; i++)
					if (btTarget[i] != 1)
						return false;

				return true;
			}
		}

		private bool ValidRange(int iLow, int iHigh, int iMin, int iMax)
		{
			return iLow < iHigh && iMin <= iLow && iHigh <= iMax;
		}

		/// <summary>
		/// Returns the live list, so changes made through it skip the sorting that AddBracket does.
		/// </summary>
		public System.Collections.Generic.ICollection<Bracket> Brackets { get { return m_lb; } }
		public void AddBracket(Bracket b)
		{
			m_lb.Add(b);
			m_lb.Sort();
		}

		private ICollection<string> SourceTokens { get { return m_lsSource; } }
		private ICollection<string> TargetTokens { get { return m_lsTarget; } }

		#region Bracket class
		public struct Bracket : IComparable<Bracket>
		{
			public int SourceBegin;
			public int SourceEnd;
			public int TargetBegin;
			public int TargetEnd;
			public Bracket(int sourceBegin, int sourceEnd, int targetBegin, int targetEnd)
			{
				SourceBegin = sourceBegin; SourceEnd = sourceEnd; TargetBegin = targetBegin; TargetEnd = targetEnd;
			}

			/// <summary>
			/// Orders by SourceBegin, then SourceEnd, TargetBegin, TargetEnd, returning the first
			/// non-zero difference.
			/// </summary>
			public int CompareTo(Bracket other)
			{
				int iDiff = SourceBegin - other.SourceBegin;
				if (iDiff != 0)
					return iDiff;
				iDiff = SourceEnd - other.SourceEnd;
				if (iDiff != 0)
					return iDiff;
				iDiff = TargetBegin - other.TargetBegin;
				if (iDiff != 0)
					return iDiff;
				iDiff = TargetEnd - other.TargetEnd;
				if (iDiff != 0)
					return iDiff;
				return 0;
			}
		}
		#endregion

		/// <summary>
		/// Builds a grid with source tokens down the first column and target tokens across the
		/// first row, marking "XXX" in every cell a bracket covers; a bracket with an empty side
		/// marks no cell.
		/// </summary>
		public override string ToString()
		{
			Matrix<string> tabular = new Matrix<string>(m_lsSource.Count + 1, m_lsTarget.Count + 1);
			tabular[0, 0] = "";
			for (int i = 0; i < m_lsSource.Count; i++)
				tabular[i + 1, 0] = m_lsSource[i];
			for (int i = 0; i < m_lsTarget.Count; i++)
				tabular[0, i + 1] = m_lsTarget[i];
			for (int i = 1; i <= m_lsSource.Count; i++)
				for (int j = 1; j <= m_lsTarget.Count; j++)
					tabular[i, j] = "";
			foreach (Bracket b in m_lb)
			{
				for (int i = b.SourceBegin; i < b.SourceEnd; i++)
					for (int j = b.TargetBegin; j < b.TargetEnd; j++)
						tabular[i + 1, j + 1] = "XXX";
			}
			return tabular.PrettyPrint();
		}
	}
}
