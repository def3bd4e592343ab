/*
 * Repeats an inner parser between MinOccurrences and MaxOccurrences times. The first class
 * collects each output in a list; the second folds outputs through Accum starting from Initial. A
 * failed attempt rewinds to where that attempt began and ends the loop. Too few matches rewinds to
 * the very start and fails.
 */
using System;
using System.Collections.Generic;

namespace Common.ParserGenerator
{
	public class KleeneStarParser<I,O> : IParser<I,List<O>> where I : IEquatable<I>
	{
		public IParser<I,O> Parser;
		public Int32 MinOccurrences;
		public Int32 MaxOccurrences = Int32.MaxValue;

		public bool Parse (ILexer<I> l, out List<O> olist)
		{
			long initpos = l.Position;
			olist = new List<O>();
			int currOccurrences = 0;
			while (currOccurrences < MaxOccurrences)
			{
				long oldpos = l.Position;
				O o;
				if (!Parser.Parse (l, out o)) 
				{
					l.Seek(oldpos);
					break;
				}
				currOccurrences++;
				olist.Add(o);
				// A match that consumed no input would repeat forever, so the loop stops once the
				// minimum is met. For example, with MinOccurrences 0, one empty match yields a
				// one-item list.
				if (l.Position == oldpos && currOccurrences >= MinOccurrences)
					break;
			}
			// Below the minimum the partial list is discarded and null is returned, so callers
			// must check the boolean first.
			if (currOccurrences < MinOccurrences) 
			{
				l.Seek(initpos);
				olist = null;
				return false;
			}
			return true;
		}
	}
	/// <summary>
	/// Same loop as the list version, but each output is folded into the accumulator instead of
	/// stored.
	/// </summary>
	public class KleeneStarParser2<I,Osource,Oaccum,Oresult> : IParser<I,Oresult> where I : IEquatable<I>
	{
		public IParser<I,Osource> Parser;
		public Oaccum Initial;
		public Func<Oaccum,Osource,Oaccum> Accum;
		public Func<Oaccum,Oresult> Result;
		public Int32 MinOccurrences;
		public Int32 MaxOccurrences = Int32.MaxValue;

		public bool Parse (ILexer<I> l, out Oresult result)
		{
			long initpos = l.Position;
			Oaccum oaccum = Initial;
			int currOccurrences = 0;
			while (currOccurrences < MaxOccurrences)
			{
				long oldpos = l.Position;
				Osource o;
				if (!Parser.Parse (l, out o)) 
				{
					l.Seek(oldpos);
					break;
				}
				currOccurrences++;
				oaccum = Accum(oaccum, o);
				if (l.Position == oldpos && currOccurrences >= MinOccurrences)
					break;
			}
			if (currOccurrences < MinOccurrences) 
			{
				l.Seek(initpos);
				result = default(Oresult);
				return false;
			}
			// With zero matches allowed and none found, Result receives Initial unchanged.
			result = Result (oaccum);
			return true;
		}
	}
}
