/*
 * Keeps the best-scoring partial analyses of one sentence as back-linked MonoEntry chains. There
 * is one dictionary per source position, keyed by target context. Callers take predecessors from
 * GetContexts(iFrom - 1) and offer each extension to Update at the last covered position. They
 * call Prune once that position is complete, and offer end-of-sentence steps to UpdateFinal.
 * RetreiveFinal then returns the head of the best chain. Besides its best back pointer, each entry
 * records every predecessor and operation offered to it in AllPointers, so n-best search can also
 * follow paths that lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;

namespace Common.Morph
{
	public class MonoChart
	{
		private int m_iLen;
		private int m_iGramSize;
		private Common.Text.IVocab m_vocab;
		int m_iBeginOfSentence;

		/// <summary>
		/// Slot i holds entries covering source tokens 0..i, keyed by the context they end in, so
		/// hypotheses sharing a context are recombined into one entry.
		/// </summary>
		List<Dictionary<Context, MonoEntry>> m_chart;
		MonoEntry m_final;//only one entry for each analysis

		public MonoChart(int iLen, int iGram, int iBoS, Common.Text.IVocab v)
		{
			m_iLen = iLen;
			m_iGramSize = iGram;
			m_vocab = v;
			m_iBeginOfSentence = iBoS;

			m_chart = new List<Dictionary<Context, MonoEntry>>();
			
			for(int i = 0; i < iLen; i++)
			{
				m_chart.Add(new Dictionary<Context,MonoEntry>());
			}
		}

		public MonoEntry RetreiveFinal()
		{
			return m_final;
		}

		#region Updaters
		/// <param name="iLastSrcCovered">last src word covered by ntc and extendedEntry</param>
		public void Update(int iLastSrcCovered, Context ntc, TransOp tOp, MonoEntry extendedEntry)
		{
			MonoEntry toUpdate;
			// An existing entry keeps its identity and is overwritten only when the new path
			// scores strictly higher; on a tie the earlier path stays.
			if (m_chart[iLastSrcCovered].TryGetValue(ntc, out toUpdate))//entry for this context exists
			{
				if (MonoEntry.IsBetter(tOp, extendedEntry, toUpdate))
					toUpdate.Overwrite(extendedEntry, tOp);
			}
			else//entry does not exist yet
			{
				toUpdate = new MonoEntry(extendedEntry, tOp);
				m_chart[iLastSrcCovered].Add(ntc, toUpdate);
			}
			// Every offer is tracked, winning or not, so AllPointers also lists extensions that
			// lost.
			toUpdate.Track(extendedEntry, tOp);
		}
		public void UpdateFinal(TransOp tOp, MonoEntry toExtend)
		{
			if (m_final == null)//no entry so far
			{
				m_final = new MonoEntry(toExtend, tOp);
			}
			else if (MonoEntry.IsBetter(tOp, toExtend, m_final))
			{
				m_final.Overwrite(toExtend, tOp);
			}
			m_final.Track(toExtend, tOp);
		}
		public void Prune(int iLastSourceCovered, int iBeamSize)
		{
			List<Pair<Context, double>> prunables = new List<Pair<Context, double>>();

			// A slot holding at most iBeamSize entries is left alone, so a beam of Int32.MaxValue
			// never prunes.
			if (m_chart[iLastSourceCovered].Count > iBeamSize)
			{
				foreach (KeyValuePair<Context, MonoEntry> ctxEntryPair in m_chart[iLastSourceCovered])
				{
					prunables.Add(new Pair<Context, double>(ctxEntryPair.Key, ctxEntryPair.Value.Score));
				}
				prunables.Sort(new SecondPairComparer<Context, double>());
				// Removes the first Count - iBeamSize contexts in the comparer's order; for
				// example, 7 entries with a beam of 5 lose 2.
				for (int i = 0; i < prunables.Count - iBeamSize; i++)
				{
					m_chart[iLastSourceCovered].Remove(prunables[i].First);
				}
			}
		}
		#endregion

		#region GetContexts
		/// <param name="iPrev">last src word which ended the new operation</param>
		public IEnumerable<Pair<Context, MonoEntry>> GetContexts(int iPrev)
		{
			// A value of -1 means the operation starts at token 0. The only predecessor is then a
			// new begin-of-sentence context with a null entry, and that null ends chains in Score
			// and IsBetter.
			if (iPrev == -1)
			{
				//we need to know how much to add to the target context
				Context beginOfSentenceContext = new Context(m_iGramSize, m_iBeginOfSentence);
				yield return new Pair<Context, MonoEntry>(beginOfSentenceContext, null);
			}
			else
			{
				foreach (KeyValuePair<Context, MonoEntry> pair in m_chart[iPrev])
				{
					yield return new Pair<Context, MonoEntry>(pair.Key, pair.Value);
				}
			}
		}
		#endregion

		#region MonoEntry
		/// <summary>
		/// Represents the chart entries as a linked list, built backwards
		/// </summary>
		public class MonoEntry
		{
			MonoEntry m_backPointer;
			TransOp m_tOp;
			List<Pair<MonoEntry, TransOp>> m_allPointers;

			public MonoEntry(MonoEntry back, TransOp tOp)
			{
				m_backPointer = back;
				m_tOp = tOp;
				m_allPointers = new List<Pair<MonoEntry, TransOp>>();
			}

			public double Score
			{
				get
				{
					// Recomputed recursively along the chain on each access, so overwriting an
					// earlier entry changes the score of every chain that passes through it.
					if (m_backPointer != null)
					{
						return m_tOp.Score + m_backPointer.Score;
					}
					else
					{
						return m_tOp.Score;//skipping the StartOfSentence ( for now )
					}
				}
			}

			public MonoEntry BackPointer
			{
				get
				{
					return m_backPointer;
				}
			}
			public TransOp Operation
			{
				get
				{
					return m_tOp;
				}
			}

			public List<Pair<MonoEntry, TransOp>> AllPointers
			{
				get { return m_allPointers; }
			}
			public static bool IsBetter(TransOp tOp, MonoEntry extendedEntry, MonoEntry toUpdate)
			{
				double dNewScore = tOp.Score;
				if (extendedEntry != null)
				{
					dNewScore += extendedEntry.Score;
				}


				return (dNewScore > toUpdate.Score);
			}

			public void Overwrite(MonoEntry extendedEntry, TransOp tOp)
			{
				m_backPointer = extendedEntry;
				m_tOp = tOp;
			}
			public void Track(MonoEntry back, TransOp tOp)
			{
				m_allPointers.Add(new Pair<MonoEntry, TransOp>(back, tOp));
			}
		}
		#endregion
	}
}
