using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;
using Common.IO;
using Common.Text;
using Common.Utils;

namespace Common.Morph
{
	/// <summary>
	/// Monotone decoder. It covers the source left to right with phrases of at most m_iMaxSrcPhrase
	/// tokens and keeps the best entry per context in a MonoChart.
	/// </summary>
	public class MonoDecoder
	{
		int m_iMaxSrcPhrase;

		IFeatureHandler m_featHandler;
		ITranslationTable m_ttable;//has to be aware of all operations
		IVocab m_vocab;
		int m_iBeam = Int32.MaxValue;
		bool m_IsInfHistory = false;

		public MonoDecoder(int iMaxPhrase, ITranslationTable table, IFeatureHandler fh, int iBeam, IVocab voc)
		{
			m_iMaxSrcPhrase = iMaxPhrase;
			m_ttable = table;
			m_featHandler = fh;
			m_vocab = voc;
			m_iBeam = iBeam;
		}

		public MonoDecoder(int iMaxPhrase, ITranslationTable table, IFeatureHandler fh, IVocab voc):this(iMaxPhrase, table, fh, Int32.MaxValue, voc)
		{}

		public Derivation Decode(SourceSequence liSource)
		{
			return Decode(liSource, null);
		}

		public Derivation Decode(SourceSequence liSource, IList<int> liTarget)
		{
			MonoChart chart = new MonoChart(
				liSource.Count, 
				m_featHandler.TgtGramSize,
				m_featHandler.BeginOfSentence,
				m_vocab);
			// Per-sentence feature state is prepared before filling and cleared before
			// backtracking. Backtracking reads only the chart.
			m_featHandler.PrepForSentence(liSource);

			FillChart(chart, liSource, liTarget);

			m_featHandler.Clear();
			return FindBestDerivation(chart);
		}

		public List<Derivation> NBestDecode(SourceSequence liSource, int iNBest)
		{
			MonoChart chart = new MonoChart(
				liSource.Count,
				m_featHandler.TgtGramSize,
				m_featHandler.BeginOfSentence,
				m_vocab);
			m_featHandler.PrepForSentence(liSource);

			FillChart(chart, liSource, null);

			m_featHandler.Clear();
			return FindNBestDerivations(chart, iNBest);
		}

		private Derivation FindBestDerivation(MonoChart chart)
		{
			MonoChart.MonoEntry eFinal = chart.RetreiveFinal();
			return BackTrackFromFinalEntry(eFinal);
		}

		/// <summary>
		/// The chain runs from the end-of-sentence op back to the first op, hence the reverse. With
		/// no final entry the result is empty.
		/// </summary>
		private Derivation BackTrackFromFinalEntry(MonoChart.MonoEntry e)
		{
			Derivation dRes = new Derivation();
			for (; e != null; e = e.BackPointer)
			{
				dRes.Add(e.Operation);
			}
			dRes.Reverse();//now it's source to end

			return dRes;
		}

		/// <summary>
		/// Best-first search over AllPointers. A hypothesis key is the score of the ops already
		/// taken plus the Score of the back entry still to expand, so the key is the best full
		/// score reachable. Derivations with identical output strings count once.
		/// </summary>
		private List<Derivation> FindNBestDerivations(MonoChart chart, int iNBest)
		{
			List<Derivation> ldRes = new List<Derivation>();
			Dictionary<String, bool> seenOutputs = new Dictionary<string, bool>();

			int count = 0;

			Common.Collections.PriorityQueue<NBestHyp> pq = new PriorityQueue<NBestHyp>();
			pq.Enqueue(new NBestHyp(new Derivation(), 0, chart.RetreiveFinal()));
			// count includes duplicate outputs, so at most iNBest*1000 complete derivations are
			// popped even when few distinct outputs exist. If iNBest <= 0, an empty list is
			// returned.
			while(pq.Count > 0 && seenOutputs.Count < iNBest && count < iNBest * 1000)
			{
				NBestHyp curr = pq.Dequeue(); 

				// A null back entry means the begin of sentence was reached and the end-first
				// derivation is complete. If the chart has no final entry, the seed lands here as
				// an empty derivation.
				if (curr.Back == null)
				{
					curr.Deriv.Reverse();
					string outp = curr.Deriv.Output(m_vocab);
					count += 1;
					if (!seenOutputs.ContainsKey(outp))
					{
						seenOutputs.Add(outp, true);
						ldRes.Add(curr.Deriv);
					}
					continue;
				}
				//else: generate further hyps along the backpointers:
				double dCurrScore = curr.Deriv.Score();
				foreach (Pair<MonoChart.MonoEntry, TransOp> pairEntryBackOP in curr.Back.AllPointers)
				{
					MonoChart.MonoEntry eNewBack = pairEntryBackOP.First;
					TransOp tOp = pairEntryBackOP.Second;
					Derivation dNew = new Derivation(curr.Deriv);
					dNew.Add(tOp);
					double dScore = dCurrScore + tOp.Score;
					if (eNewBack != null)
					{//there is actually a backpointer, i.e., it is not the start of sentence
						// The back entry's Score is its best prefix, so dScore is the best
						// complete score through this pointer.
						dScore += eNewBack.Score;
					}
					pq.Enqueue(new NBestHyp(dNew, dScore, eNewBack));
				}
			}
			return ldRes;
		}


		/// <summary>
		/// Does the bulk of the work, filling and pruning the chart
		/// </summary>
		/// <param name="liTarget">If not null, the target sentence must be respected during decoding!
		/// Used for FA-style graphone extraction</param>
		private void FillChart(MonoChart chart, SourceSequence liSource, IList<int> liTarget)
		{
			for (int iLast = 0; iLast < liSource.Count; iLast++)
			{
				// Phrases end at iLast and extend leftwards. E.g. iLast=3, iLen=2 gives iFrom=2,
				// iTo=3, with predecessors read from slot 1. The bound iLen <= iLast+1 keeps iFrom
				// >= 0.
				for (int iLen = 1; iLen <= m_iMaxSrcPhrase && iLen <= iLast + 1; iLen++)
				{
					//from is inclusive, to is inclusive
					//phrase buildup is right-to-left instead of left-to-right
					//space is zero-padded
					int iFrom = iLast - (iLen - 1);
					int iTo = iLast;
					//cache for lookup in translation table		
					Phrase pSrc = new Phrase(iFrom, iTo, liSource);

					#region effecting the operations on this pSrc
					foreach (Phrase pTgt in m_ttable.GetTranslations(pSrc))
					{
						//the op does not depend on the context
						TransOp opNew = new TransOp(iFrom, iTo, liSource, pTgt, null);
						// Context-free part of the score. It is computed once per target phrase
						// and reused for every predecessor context.
						double dScore = m_featHandler.Score(opNew);

						//wer Vorgänger für diese Operation suchen?
						int iPrevSourceCoverage = iFrom - 1;

						// Slot iFrom-1 is already final and pruned, because it was filled in an
						// earlier iLast iteration.
						foreach (Pair<Context, MonoChart.MonoEntry> tcPair in chart.GetContexts(iPrevSourceCoverage))
						{
							#region Filling for all such possible starts of operation (all compatible graphones)
							//if alignment is restricted (see summary), then the output must match with the graphones
							if (liTarget != null && !TargetAligns(pTgt, tcPair.First, liTarget))
								continue;

							//part of features depend on context of history (for x-gram decoding with x > 2):
							TransOp opTransHistory = new TransOp(iFrom, iTo, liSource, pTgt, FeatureContext(tcPair.First));
							// SkipSource is on only for the context-dependent scoring, and off
							// again before the op is stored in the chart.
							opTransHistory.SkipSource = true;
							opTransHistory.Score = dScore + m_featHandler.Score(opTransHistory);
							opTransHistory.SkipSource = false;
							Context con = UpdateContext(tcPair.First, opTransHistory);//current behavior: add target phrase with this op to context

							if (liTarget != null)
							{//we are doing letter-to-phoneme, i.e., alignment is fix before decoding, and the decoder must handle the target alignment correctly
								// NumToksOut is advanced only in forced mode. TargetAligns and the
								// end-of-sentence check read it.
								con.NumToksOut = tcPair.First.NumToksOut + pTgt.Count;
							}

							// add new entry to chart using opTransHistory
							chart.Update(iLast, con, opTransHistory, tcPair.Second);

							#endregion
						}
					}
					#endregion
				}
				// prune
				chart.Prune(iLast, m_iBeam);
			}

			//final entries:
			//don't depend on the operation
			foreach (Pair<Context, MonoChart.MonoEntry> pairCtxBackPointer in chart.GetContexts(liSource.Count - 1))
			{
				//don't allow end of sentence until the target side has been fully output
				//this prevents problems when a graphone contains the end-of-sentence symbol (e.g. alignment tokens does)
				//in all other cases this is the same as before
				if (liTarget != null && pairCtxBackPointer.First.NumToksOut != liTarget.Count)
				{
					// In forced mode, a context that has not emitted every target token cannot end
					// the sentence.
					continue;
				}

				// UpdateFinal keeps the best end op over all contexts at the last position. For an
				// empty source only the begin context exists, so the result is just the end op.
				TransOp endOp = new TransOp(liSource, Phrase.SingleToken(m_featHandler.EndOfSentence), FeatureContext(pairCtxBackPointer.First));
				endOp.Score = m_featHandler.Score(endOp);
				chart.UpdateFinal(endOp, pairCtxBackPointer.Second);
			}
		}

		//checks whether the given target phrase matches the respective part of liTgtOutput
		private bool TargetAligns(Phrase tgtPhrase, Context con, IList<int> liTgtOutput)
		{
			// Each token of tgtPhrase must equal liTgtOutput at NumToksOut+iWord. E.g.
			// NumToksOut=2 and phrase [a,b] must match positions 2 and 3. Running past the end
			// fails; an empty phrase passes.
			bool result = true;
			for (int iWord = 0; iWord < tgtPhrase.Count; iWord++)
			{
				int iNumWordOut = con.NumToksOut;//actual number of tokens output so far

				if( (iWord+iNumWordOut >= liTgtOutput.Count) ||
					(liTgtOutput[iWord+iNumWordOut] != tgtPhrase[iWord]))
				{
						//tgt word does not correspond to desired position in tgt output
						result = false;
						break;
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the new target context based on the old one and the last operation that has taken place
		/// That operation may or my not take the old context into account depending on the history
		/// implementation in use!
		/// </summary>
		private Context UpdateContext(Context tcOld, TransOp tOp)
		{
			// Infinite history keeps the whole target, so contexts merge only when their full
			// outputs are equal.
			if (m_IsInfHistory)
			{
				Context cNew = new Context(tcOld);
				cNew.AddRange(tOp.TargetPhrase);
				return cNew;
			}
			else if (m_featHandler is JointNgramHandler)
			{
				//take full graphone phrase and shift it:
				Phrase pGrap = new Phrase();
				// The whole graphone is encoded as one vocabulary token before shifting, so this
				// context holds graphones rather than target words.
				pGrap.Add(m_vocab.Encode(tOp.GraphPhone(m_vocab)));
				Context cNew = tcOld.Shift(pGrap, m_featHandler);
				return cNew;
			}
			else
			{
				//just shift the new target words into the old context
				Context cNew = tcOld.Shift(tOp.TargetPhrase, m_featHandler);
				return cNew;
			}
		}

		/// <summary>
		/// Returns the context unchanged; features see the same context as the chart key.
		/// </summary>
		private Context FeatureContext(Context tcOld)
		{
			return tcOld;
		}

		public void SwitchOnInfHistory()
		{
			m_IsInfHistory = true;
		}

		public IFeatureHandler FeatHandler
		{
			get { return m_featHandler; }
		}
	}

	/// <summary>
	/// Ordered by Score only. Which end PriorityQueue dequeues first is decided there.
	/// </summary>
	class NBestHyp : IComparable<NBestHyp>
	{
		public double Score;
		public Derivation Deriv;
		public MonoChart.MonoEntry Back;

		public NBestHyp(Derivation d, double s, MonoChart.MonoEntry b) { Score = s; Deriv = d; Back = b; }

		public int CompareTo(NBestHyp other)
		{
			return Score.CompareTo(other.Score);
		}
	}
}
