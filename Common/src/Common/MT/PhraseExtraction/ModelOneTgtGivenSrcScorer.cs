/*
 * Works like the source-given-target scorer with the roles swapped. The table is loaded with the
 * target vocabulary first, each target word sums its id-0 term and its probabilities over every
 * source word, and the score is the product of those sums.
 */
using System;
using Common.MT.WordAlignment;
using Common.Text;

namespace Common.MT.PhraseExtraction
{
	public class ModelOneTgtGivenSrcScorer : IPhraseScorer
	{
		private FileWordTranslationModel m_fwtm;
		private Vocab m_vocabSrc = new Vocab();
		private Vocab m_vocabTgt = new Vocab();

		public ModelOneTgtGivenSrcScorer(string sTTable, float fUnkProb)
		{
			m_fwtm = new FileWordTranslationModel(m_vocabTgt, m_vocabSrc, sTTable, fUnkProb);
		}

		#region IPhraseScorer Members

		public double ScorePhrase(PhrasePairInfo ppi)
		{
			double dblPhraseScore = 0;
			foreach (string sTargetWord in ppi.TargetWords)
			{
				double dblWordScore = 0 + m_fwtm.Prob(m_vocabTgt[sTargetWord], 0);
// Any infinite sum or log score, such as the log of a zero sum, aborts the scoring with a plain
// Exception.
if (Double.IsInfinity(dblWordScore))
{
throw new Exception();
}
				foreach (string sSourceWord in ppi.SourceWords)
				{
					dblWordScore += m_fwtm.Prob(m_vocabTgt[sTargetWord], m_vocabSrc[sSourceWord]);
if (Double.IsInfinity(dblWordScore))
{
throw new Exception();
}
				}
				dblPhraseScore += Math.Log(dblWordScore);
if (Double.IsInfinity(dblPhraseScore))
{
throw new Exception();
}
			}
			return Math.Exp(dblPhraseScore);
		}

		#endregion
	}
}
