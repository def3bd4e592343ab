/*
 * Holds one scored transition between labels at a start position, together with its features.
 */
using System.Collections.Generic;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
	/// <summary>
	/// A featurized transition: a start position, the previous and current label ids,
	/// and its boolean and real-valued features.
	/// </summary>
	public class FeaturizedTransitionExample
	{
		public int startPosition;
		public int labelId;
		public int prevLabelId;
		public List<int> boolFeatures;
		public List<int> realFeatureIndices;
		public List<double> realFeatureValues;
		double m_score;

		public FeaturizedTransitionExample(int start, int prevLab, int lab, List<int> boolFts, List<int> realFts, List<double> realFtValues)
		{
			startPosition = start;
			labelId = lab;
			prevLabelId = prevLab;
			boolFeatures = boolFts;
			realFeatureIndices = realFts;
			realFeatureValues = realFtValues;
		}
		public double Score
		{
		  get
		  {
			return m_score;
		  }
		  set
		  {
			m_score = value;
		  }
		}
		/// <summary>
		/// The weights hold the boolean features first and the real ones after them, hence the
		/// nBoolFeatures offset. realFeatureValues is read in step with realFeatureIndices.
		/// Example: bool features 0 and 3, plus real index 1 with value 0.5 and nBoolFeatures 10,
		/// give w[0]+w[3]+0.5*w[11], which is also kept in Score.
		/// </summary>
		public double ScoreExample(double[] weights, int nBoolFeatures)
		{
			m_score = 0.0;
			foreach (int i in boolFeatures)
			{
				m_score += weights[i];
			}
			int k = 0;
			foreach (int index in realFeatureIndices)
			{
				m_score += realFeatureValues[k] * weights[index + nBoolFeatures];
				k++;
			}
			return m_score;
		}



	}





}
