using System;
using System.Collections.Generic;
using System.Linq;
using Common.PerceptronUtil;
using Common.Collections;
using Common.Text;
using Common.Numeric;

namespace Common.Morph
{
	/// <summary>
	/// For estimating feature count differences for marginal log-likelihood training of monotone model
	/// </summary>
	public class MonoForBack
	{
		#region Data
		int m_iMaxSrcPhrase;

		IFeatureHandler m_featHandler;
		ITranslationTable m_ttable;//has to be aware of all operations
		IVocab m_vocab;

		/// <summary>
		/// default: Int32.MaxValue
		/// </summary>
		int m_iBeam = Int32.MaxValue;
		#endregion

		public MonoForBack(int iMaxPhrase, ITranslationTable table, IFeatureHandler fh, int iBeam, IVocab voc)
		{
			m_iMaxSrcPhrase = iMaxPhrase;
			m_ttable = table;
			m_featHandler = fh;
			m_vocab = voc;
			m_iBeam = iBeam;
		}

		/// <summary>
		/// Returns the log total from the inside pass together with the log expected feature
		/// counts. The outside pass needs the finished inside chart because it walks the same
		/// contexts.
		/// </summary>
		public Pair<double, FeatureVector> FeatureExpectations(SourceSequence liSource)
		{
			m_featHandler.PrepForSentence(liSource);

			MonoForBackChart cInside = FillInsideChart(liSource);
			MonoForBackChart cOutside = FillOutsideChart(liSource, cInside);

			m_featHandler.Clear();

			FeatureVector fvExp = FillFeatExpectations(liSource, cInside, cOutside);
			return new Pair<double, FeatureVector>(cInside.RetreiveFinal(), fvExp);
		}

		/// <summary>
		/// All values are in log space. SoftMax combines log values, so NegativeInfinity stands for
		/// zero mass.
		/// </summary>
		private FeatureVector FillFeatExpectations(SourceSequence liSource, MonoForBackChart cInside, MonoForBackChart cOutside)
		{
			FeatureVector fvResult = new FeatureVector();

			for (int iLast = 0; iLast < liSource.Count; iLast++)
			{
				for (int iLen = 1; iLen <= m_iMaxSrcPhrase && iLen <= iLast + 1; iLen++)
				{
					//from is inclusive, to is inclusive
					//phrase buildup is right-to-left instead of left-to-right
					//space is zero-padded
					int iFrom = iLast - (iLen - 1);
					int iTo = iLast;
					int iPrev = iFrom - 1;
					//cache for lookup in translation table		
					Phrase pSrc = new Phrase(iFrom, iTo, liSource);

					#region effecting the operations on this pSrc
					foreach (Phrase pTgt in m_ttable.GetTranslations(pSrc))
					{
						//the op does not depend on the context
						TransOp opNew = new TransOp(iFrom, iTo, liSource, pTgt, null);
						double dScore = m_featHandler.Score(opNew);

						//tally unscaled features of this operation:
						double dSumForOp = double.NegativeInfinity;
						FeatureVector fvCurrOpSumSoFar = new FeatureVector();
						foreach (Pair<int, double> fidValPair in m_featHandler.GetFeatures(opNew))
						{
							//soft-max the log values to avoid float inprecision problems (is that needed?)
							if( fidValPair.First != -1 )//skip outcomes
								fvCurrOpSumSoFar.SoftMax(fidValPair.First, Math.Log(fidValPair.Second));
						}

						foreach (Pair<Context, double> tcPair in cInside.GetContexts(iPrev))
						{
							#region Decoding
							//make the op dependent on the context (histories can shortcut and cut op's dependence on context)
							TransOp opNewContexted = new TransOp(iFrom, iTo, liSource, pTgt, tcPair.First);
							opNewContexted.SkipSource = true;
							opNewContexted.Score = dScore + m_featHandler.Score(opNewContexted);
							Context con = tcPair.First.Shift(opNewContexted.TargetPhrase, m_featHandler);

							#endregion

							double dLogInside = tcPair.Second;
							double dLogOutside = cOutside.GetScore(iLast, con);
							// Log mass of all derivations using this op in this context. E.g.
							// inside -2.0, outside -1.5 and op -0.5 give -4.0; a feature value of
							// 2 then adds log 2, about 0.69, for -3.31.
							double dInsideOutside = dLogInside + dLogOutside + opNewContexted.Score;

							//but the fs might depend on the history, so calculate them here:
							foreach (Pair<int, double> fidValPair in m_featHandler.GetFeatures(opNewContexted))
							{
								if (fidValPair.First != -1)//don't add outcomes
								{
									double dLogFeatVal = Math.Log(fidValPair.Second);
									fvResult.SoftMax(fidValPair.First, dInsideOutside + dLogFeatVal);
								}
							}
							dSumForOp = MyMath.SoftMax(dSumForOp, dInsideOutside);
							opNewContexted.SkipSource = false;
						}

						// Context-free features, each weighted by the total mass through the op.
						foreach (Pair<int, double> fidValPair in fvCurrOpSumSoFar.FeatVals())
						{
							if(fidValPair.First != -1)
								fvResult.SoftMax(fidValPair.First, fidValPair.Second + dSumForOp);
						}
					}
					#endregion
				}
			}


			//final entries:
			foreach (Pair<Context, double> tcPair in cInside.GetContexts(liSource.Count - 1))
			{
				TransOp endOp = new TransOp(liSource, Phrase.SingleToken(m_featHandler.EndOfSentence), tcPair.First);
				endOp.Score = m_featHandler.Score(endOp);
				// After the end op nothing follows, so its outside is zero in log space. Inside
				// plus the end op score is the full mass.
				double dInsideOutside = endOp.Score + tcPair.Second; ;

				foreach (Pair<int, double> fidValPair in m_featHandler.GetFeatures(endOp))
				{
					if (fidValPair.First != -1)
					{
						double dLogFeatVal = Math.Log(fidValPair.Second);
						fvResult.SoftMax(fidValPair.First, dInsideOutside + dLogFeatVal);
					}
				}
			}

			//subtract Z:
			foreach (int iFeat in new List<int>(fvResult.Feats()))
			{
				// Ids are copied to a list first, so Add is not called while Feats() is
				// enumerated. Subtracting log Z turns log sums into log expectations; e.g. -3.3
				// with log Z -2.0 gives -1.3, about 0.27.
				fvResult.Add(iFeat, -1*cInside.RetreiveFinal());
			}
			return fvResult;
		}


		/// <summary>
		/// Does the bulk of the work, filling and pruning the chart
		/// </summary>
		private MonoForBackChart FillInsideChart(SourceSequence liSource)
		{
			MonoForBackChart cResult = new MonoForBackChart(liSource.Count, m_featHandler.TgtGramSize, m_featHandler.BeginOfSentence, m_vocab);

			for (int iLast = 0; iLast < liSource.Count; iLast++)
			{
				for (int iLen = 1; iLen <= m_iMaxSrcPhrase && iLen <= iLast + 1; iLen++)
				{
					//from is inclusive, to is inclusive
					//phrase buildup is right-to-left instead of left-to-right
					//space is zero-padded
					int iFrom = iLast - (iLen - 1);
					int iTo = iLast;
					int iPrev = iFrom - 1;
					//cache for lookup in translation table		
					Phrase pSrc = new Phrase(iFrom, iTo, liSource);

					#region effecting the operations on this pSrc
					foreach (Phrase pTgt in m_ttable.GetTranslations(pSrc))
					{
						//the op does not depend on the context
						TransOp opNew = new TransOp(iFrom, iTo, liSource, pTgt, null);
						double dScore = m_featHandler.Score(opNew);


						// Reads only earlier slots (iPrev < iLast), which are complete and already
						// pruned.
						foreach (Pair<Context, double> tcPair in cResult.GetContexts(iPrev))
						{
							//make the op dependent on the context (histories can shortcut and cut op's dependence on context)
							TransOp opNewContexted = new TransOp(iFrom, iTo, liSource, pTgt, tcPair.First);
							opNewContexted.SkipSource = true;
							opNewContexted.Score = dScore + m_featHandler.Score(opNewContexted);
							opNewContexted.SkipSource = false;

							Context con = tcPair.First.Shift(opNewContexted.TargetPhrase, m_featHandler);


							// Passes the predecessor's inside score plus this op's score to
							// context con at iLast.
							cResult.Update(iLast, con, opNewContexted.Score + tcPair.Second);
						}
					}
					#endregion
				}
				// prune
				cResult.Prune(iLast, m_iBeam);
			}

			//final entries:
			foreach (Pair<Context, double> tcPair in cResult.GetContexts(liSource.Count - 1))
			{
				TransOp endOp = new TransOp(liSource, Phrase.SingleToken(m_featHandler.EndOfSentence), tcPair.First);
				endOp.Score = m_featHandler.Score(endOp);
				// The final value is the log total used as Z.
				cResult.UpdateFinal(endOp.Score + tcPair.Second);
			}

			return cResult;
		}

		private MonoForBackChart FillOutsideChart(SourceSequence liSource, MonoForBackChart cInside)
		{
			MonoForBackChart cResult = new MonoForBackChart(liSource.Count, m_featHandler.TgtGramSize, m_featHandler.BeginOfSentence, m_vocab);
			
			//final entries:
			foreach (Pair<Context, double> tcPair in cInside.GetContexts(liSource.Count - 1))//calculate entries also set in inside chart
			{
				TransOp endOp = new TransOp(liSource, Phrase.SingleToken(m_featHandler.EndOfSentence), tcPair.First);
				endOp.Score = m_featHandler.Score(endOp);
				// Seeds the outside pass: each context at the last position gets its end op score.
				cResult.Update(liSource.Count - 1, tcPair.First, endOp.Score);
			}

			// Walks backwards, so slot iLast is complete before it passes scores on to earlier
			// slots.
			for (int iLast = liSource.Count - 1; iLast >= 0; iLast--)
			{
				for (int iLen = 1; iLen <= m_iMaxSrcPhrase && iLen <= iLast + 1; iLen++)
				{
					//from is inclusive, to is inclusive
					//phrase buildup is right-to-left instead of left-to-right
					//space is zero-padded
					int iFrom = iLast - (iLen - 1);
					int iTo = iLast;
					int iPrev = iFrom - 1;
					//cache for lookup in translation table		
					Phrase pSrc = new Phrase(iFrom, iTo, liSource);

					#region effecting the operations on this pSrc
					foreach (Phrase pTgt in m_ttable.GetTranslations(pSrc))
					{
						//the op does not depend on the context
						TransOp opNew = new TransOp(iFrom, iTo, liSource, pTgt, null);
						double dScore = m_featHandler.Score(opNew);


						// Predecessor contexts come from the inside chart, because outside slot
						// iPrev is still being filled. With the same contexts, Shift reproduces
						// the con key used in the inside pass.
						foreach (Pair<Context, double> tcPair in cInside.GetContexts(iPrev))
						{
							//make the op dependent on the context (histories can shortcut and cut op's dependence on context)
							TransOp opNewContexted = new TransOp(iFrom, iTo, liSource, pTgt, tcPair.First);
							opNewContexted.SkipSource = true;
							opNewContexted.Score = dScore + m_featHandler.Score(opNewContexted);
							opNewContexted.SkipSource = false;

							Context con = tcPair.First.Shift(opNewContexted.TargetPhrase, m_featHandler);
							// When iPrev is -1 the op starts the sentence, and its outside goes to
							// the final value instead of a chart slot.
							double dLogOutside = cResult.GetScore(iLast, con);

							//update the context we came from:
							if( iPrev == -1 )
                                cResult.UpdateFinal(opNewContexted.Score + dLogOutside);
							else
							    cResult.Update(iPrev, tcPair.First, opNewContexted.Score + dLogOutside);
						}
					}
					#endregion
				}
				// prune
				cResult.Prune(iLast, m_iBeam);
			}



			return cResult;
		}
	}
}
