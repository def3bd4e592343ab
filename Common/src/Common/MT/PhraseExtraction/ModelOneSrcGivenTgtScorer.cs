/*
 * Scores a phrase pair with a word translation table read from a file. Each source word
 * contributes the sum of its id-0 term and its probabilities with every target word, and the score
 * is the product of these sums, formed as a sum of logs.
 */
using System;
using Common.MT.WordAlignment;
using Common.Text;

namespace Common.MT.PhraseExtraction
{
	public class ModelOneSrcGivenTgtScorer : IPhraseScorer
	{
		private FileWordTranslationModel m_fwtm;
		private Vocab m_vocabSrc = new Vocab();
		private Vocab m_vocabTgt = new Vocab();

		public ModelOneSrcGivenTgtScorer(string sTTable, float fUnkProb)
		{
			m_fwtm = new FileWordTranslationModel(m_vocabSrc, m_vocabTgt, sTTable, fUnkProb);
		}

		#region IPhraseScorer Members

		public double ScorePhrase(PhrasePairInfo ppi)
		{
			double dblPhraseScore = 0;
			foreach (string sSourceWord in ppi.SourceWords)
			{
				double dblWordScore = 0 + m_fwtm.Prob(m_vocabSrc[sSourceWord], 0);
				foreach (string sTargetWord in ppi.TargetWords)
				{
					dblWordScore += m_fwtm.Prob(m_vocabSrc[sSourceWord], m_vocabTgt[sTargetWord]);
				}
				// Two source words with sums 0.5 and 0.2 give exp(log 0.5 + log 0.2) = 0.1; a zero
				// sum makes the log negative infinity and the score 0.
				dblPhraseScore += Math.Log(dblWordScore);
			}
			return Math.Exp(dblPhraseScore);
		}

		#endregion
	}
}
