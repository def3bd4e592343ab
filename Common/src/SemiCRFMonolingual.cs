/*
 * Turns sentences into training pairs for the semi-CRF. Each pair holds a list of labeled segments
 * that covers every word, plus the global context holding the word sequence. Data yields the pairs
 * lazily, one per sentence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
	class SemiCRFMonolingual
	{

		public SemiCRFMonolingual()
		{

		}
		public IEnumerable<Pair<List<Segment<string>>, SemiCRFGlobalContext<string, Sentence>>> Data(IEnumerable<Sentence> data)
		{
			foreach (Sentence s in data)
			{
				yield return ParseExample(s);
			}

		}

		public Pair<List<Segment<String>>, SemiCRFGlobalContext<String, Sentence>> ParseExample(Sentence sPair)
		{
			String[] words = sPair.Words;
			SemiCRFGlobalContext<String, Sentence> sctx = new SemiCRFGlobalContext<String, Sentence>(new List<String>(words), sPair);
			List<Segment<String>> segments = new List<Segment<string>>();
			List<Entity> entities = sPair.GoldEntities;
			HashSet<int> seenIndex = new HashSet<int>();
			// Gold entities come first, in list order, as inclusive spans labeled with their
			// condensed tag. Each word that no entity covers then becomes its own "O" segment, so
			// the list is not sorted by position.
			foreach (Entity e in entities)
			{
				string tag = e.tag;
				int[] positions = e.GetPositions();
				int iBegin = positions[0];
				int iEnd = positions[positions.Length - 1];
				for (int i = iBegin; i <= iEnd; i++)
				{
					seenIndex.Add(i);
				}
				segments.Add(new Segment<String>(iBegin, iEnd, tag));

			}
			for (int i = 0; i < words.Length; i++)
			{
				if (!seenIndex.Contains(i))
				{
					segments.Add(new Segment<string>(i, i, "O"));
				}
			}
			return new Pair<List<Segment<string>>, SemiCRFGlobalContext<string, Sentence>>(segments, sctx);
		}

		/// <summary>
		/// Only entities flagged Isgold count. If none starts at iBegin, the outputs stay a
		/// one-word "O".
		/// </summary>
		public void GetExample(List<Entity> entities, int iBegin, out int iEnd, out string tag)
		{
			iEnd = iBegin;
			tag = "O";
			foreach (Entity e in entities)
			{

				int[] positions = e.GetPositions();
				if (e.Isgold && positions[0] == iBegin)
				{
					iEnd = positions[positions.Length - 1];
					tag = e.GetTag();
					return;
				}
			}
		}



	}
}
