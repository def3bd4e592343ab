/*
 * Defines the value types a semi-Markov CRF works with: a named real-valued feature, and a labeled
 * span of positions whose equality, hash and overlap tests compare start, end and label together.
 */
using System;
using Common.IO;
using Common.LinearAlgebra;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
	/// <summary>
	/// The day will come when we'll have more than one type of feature.  Soon, 
	/// but that day is not today.
	/// </summary>
	[Serializable]
	public struct RealFeature
	{
		public readonly string	Name;
		public readonly float	Value;
		public RealFeature(string name, float value){Name = name; Value = value;}
		public RealFeature(string name, double value){Name = name; Value = (float)value;}
	}

	public class Segment<L>
	{
		public int startPos;
		public int endPos;
		public L label;
		public Segment(int s, int e, L lab)
		{
			startPos = s;
			endPos = e;
			label = lab;
		}
		/// <summary>
		/// Combines start, end and label with the multiplier 37 so that equal segments hash alike;
		/// if any part throws, as a null label would, it logs a message and returns 0.
		/// </summary>
		public override int GetHashCode()
		{
			try
			{
				int code = startPos.GetHashCode();

				code *= 37;
				code += endPos.GetHashCode();

				code *= 37;
				code += label.GetHashCode();
				return code;
			}
			catch (Exception)
			{
				Console.Error.WriteLine("Exception label is empty.");
				return 0;
			}
		}
		public override bool Equals(object obj)
		{
			Segment<L> value = obj as Segment<L>;
			if (value == null)
				return false;
			if (value.startPos != this.startPos)
				return false;
			if (value.endPos != this.endPos)
				return false;
			if (value.label.Equals(this.label) == false)
				return false;
			return true;
		}

		/// <summary>
		/// Gives 0.5 when the labels match and either end of the other segment falls inside this
		/// one's inclusive range, else 0.0; for this [2,5] and other [4,8], start 4 lies in range
		/// and yields 0.5.
		/// </summary>
		public double PartiallyMatched(object obj)
		{
			Segment<L> value = obj as Segment<L>;
			if (value.label.Equals(this.label) == true)
			{
					if (value.startPos >= this.startPos && value.startPos <=this.endPos)
					{
						return 0.5;
					}
					if (value.endPos >= this.startPos && value.endPos <= this.endPos)
					{
						return 0.5;
					}
			}
			return 0.0;
		}

        public bool CheckLabel(object obj)
        {
            Segment<L> value = obj as Segment<L>;
            if (value.label.Equals(this.label) == true)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
	}
}
