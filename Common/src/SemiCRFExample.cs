using System;
using System.Collections.Generic;
using System.Text;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
	/// <summary>
	/// A featurized segment: a start and end position, a label id,
	/// and its boolean and real-valued features.
	/// </summary>
	public class FeaturizedExample
	{
		public int startPosition;
		public int endPosition;
		public int labelId;
		public List<int> boolFeatures;
		public List<int> realFeatureIndices;
		public List<double> realFeatureValues;
		double m_score;

		public FeaturizedExample(int start, int end, int label, List<int> boolFeats, List<int> realFeatIndices, List<double> realFeatsValues)
		{
			startPosition = start;
			endPosition = end;
			labelId = label;
			boolFeatures = boolFeats;
			realFeatureIndices = realFeatIndices;
			realFeatureValues = realFeatsValues;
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
		/// The weight layout puts boolean weights first and real-valued weights after them. With
		/// nBoolFeatures = 100, real feature index 3 reads weights[103]. The result is also kept in
		/// Score.
		/// </summary>
		public double ScoreExample(double[] weights, int nBoolFeatures)
		{
			m_score = 0.0;
			foreach (int i in boolFeatures)
			{
				m_score += weights[i];
			}
			int k = 0;
			// realFeatureValues runs parallel to realFeatureIndices, so k pairs each value with
			// its index.
			foreach (int index in realFeatureIndices)
			{
				m_score += realFeatureValues[k] * weights[index + nBoolFeatures];
				k++;
			}
			return m_score;
		}



	}



	/// <summary>
	/// Global context: the item being labeled, and its dimensions
	/// </summary>
	public class SemiCRFGlobalContext<O, C>
	{
		public List<O> inputSequence;
		public int inputLength;
		public C otherContext;

		public SemiCRFGlobalContext(List<O> input, C otherContext)
		{
			this.inputSequence = input;
			this.otherContext = otherContext;
			// The length is captured once. Later changes to the list do not update inputLength.
			this.inputLength = input.Count;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			foreach (O x in inputSequence)
			{
				sb.Append(x);
				sb.Append("\t");
			}
			if (sb.Length == 0)
			{
				return "";
			}
			// Drops the trailing tab, so "a\tb\t" becomes "a\tb".
			return sb.ToString(0, sb.Length - 1);
		}




	}

	/// <summary>
	/// One example to be featurized:  contains a span length, a start position, 
	/// a reference to the global context, and a current label.
	/// 
	/// This contains everything necessary to extract features.
	/// </summary>
	public class SemiCRFExample<L, O, C>
	{
		public int startPosition;
		public int length;
		public SemiCRFGlobalContext<O, C> context;
		public L currentLabel;

		public SemiCRFExample(int start, int length, SemiCRFGlobalContext<O, C> context, L current)
		{
			startPosition = start;
			this.length = length;
			this.context = context;
			this.currentLabel = current;
		}

		/// <summary>
		/// Joins tokens from startPosition through startPosition + length - 1 with spaces. length
		/// must be at least 1 and the span must lie inside inputSequence.
		/// </summary>
		public String GetName()
		{
			String name;
			O o = context.inputSequence[startPosition];
			name = o.ToString();
			for (int i = startPosition + 1; i < startPosition + length; i++)
			{
				name = name + " " + context.inputSequence[i].ToString();
			}
			return name;
		}

	}

	public class SemiCRFTransitionExample<L, O, C>
	{
		public int startPosition;
		public SemiCRFGlobalContext<O, C> context;
		public L currentLabel;
		public L previousLabel;
	}
}
