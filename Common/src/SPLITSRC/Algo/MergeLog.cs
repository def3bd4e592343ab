/*
 * Rebuilds, from a merge log, how many sub-states each nonterminal has after every split-merge
 * cycle. Cycle 0 gives every nonterminal from IStart up one sub-state. Each unbroken run of lines
 * starting with " == Merging " becomes the next cycle's MergeRecord, with one merge point per
 * line. When a run ends, Freeze derives that cycle's counts from the record before it, so records
 * have to be built strictly in order.
 */
using System;
using System.Collections.Generic;
using Common.Text;
using Common.IO;

namespace Common.Parsing.SplitMerge
{
	public class MergeLog
	{
		public class StateMergeRecord
		{
			public int NumSubStates;
			public List<int> MergedStates;
			public int State;

			public StateMergeRecord(int iState, int iNumSubStates)
			{
				State = iState;
				NumSubStates = iNumSubStates;
				MergedStates = new List<int>();
			}

			internal void AddSplit(int iIndex)
			{
				MergedStates.Add(iIndex);
			}
		}

		public class MergeRecord
		{
			const int IStart = 2;

			StateMergeRecord[] m_merges;
			int m_iTop;

			public MergeRecord(int iStates, int iTop)
			{
				m_merges = new StateMergeRecord[iStates];
				for(int i=IStart; i<iStates; i++)
					m_merges[i] = new StateMergeRecord(i, 1);
				m_iTop = iTop;
			}

			int Count
			{
				get { return m_merges.Length; }
			}

			public void AddMergePoint(int iState, int iIndex)
			{
				m_merges[iState].AddSplit(iIndex);
			}

			internal void Freeze(MergeRecord prevRec)
			{
				foreach(StateMergeRecord r in m_merges)
				{
					if(r != null)
					{
						// Each old sub-state splits in two and each logged merge removes one: 4
						// old sub-states and 3 merges give 4*2-3=5. The top symbol keeps the count
						// of 1 it was built with.
						if(r.State != m_iTop)
							r.NumSubStates = prevRec.m_merges[r.State].NumSubStates * 2 - r.MergedStates.Count;
					}
				}

			}

			public IEnumerable<StateMergeRecord> States
			{
				get
				{
					foreach(StateMergeRecord st in m_merges)
						if(st != null)
							yield return st;
				}
			}

			internal int GetDimension(int p)
			{
				// -1 and indices past the end of the array both count as a single sub-state.
				if(p == -1)
					return 1;
				if(p >= m_merges.Length)
					return 1;
				return m_merges[p].NumSubStates;
			}
		}

		IBinaryGrammar m_coarse;

		List<MergeRecord> m_cycles;

		public MergeLog(IBinaryGrammar coarse, string sLogFile)
		{
			m_coarse = coarse;


			m_cycles = new List<MergeRecord>();

			MergeRecord mr = new MergeRecord(m_coarse.MaxNonterm, m_coarse.TopSymbol);
			m_cycles.Add(mr);

			bool fInCycle = false;
			MergeRecord curRecord = null;

			foreach(string s in FileEnum.GetLines(sLogFile))
			{
				if(s.StartsWith(" == Merging "))
				{
					if(!fInCycle)
					{
						curRecord = new MergeRecord(m_coarse.MaxNonterm, m_coarse.TopSymbol);
						m_cycles.Add(curRecord);
						fInCycle = true;
					}
					
					// The third token is the state name with an optional bracketed sub-state
					// index: "X[3]" gives node "X" and index 3, and a plain "X" gives index 0.
					string[] b = s.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
					int iS = b[2].LastIndexOf('[');
					int iE = b[2].LastIndexOf(']');
					string node = iS != -1 ? b[2].Substring(0, iS) : b[2];
					int iNode = m_coarse.Vocab[node];
					int iIndex = 0;
					if(iS != -1)
						iIndex = int.Parse(b[2].Substring(iS+1, iE-iS-1));

					curRecord.AddMergePoint(iNode, iIndex);
				}
				else
				{
					if(fInCycle)
					{
						fInCycle = false;

						// The current record is the last one in m_cycles, so Count-2 is the
						// previous cycle, whose counts are doubled.
						curRecord.Freeze(m_cycles[m_cycles.Count-2]);
					}
				}
			}
			// A log that ends inside a run still has its last record frozen here.
			if(fInCycle)
				curRecord.Freeze(m_cycles[m_cycles.Count-2]);
		}

		public MergeRecord GetRecord(int p)
		{
			return m_cycles[p];
		}

		public int NumCycles
		{
			get { return m_cycles.Count; }
		}
	}
}
