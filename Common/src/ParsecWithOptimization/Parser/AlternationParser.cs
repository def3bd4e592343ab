/*
 * Tries each parser in list order and returns the first success. After each failure it rewinds the
 * lexer, so every alternative starts from the same input.
 */
using System;
using System.Collections.Generic;
using Common.Optimization;

namespace Common.ParserGenerator
{
	public class AlternationParser<I,O> : IParser<I,O> where I : IEquatable<I>
	{
		public List<IParser<I,O>> Parsers;

		public Boolean Parse (ILexer<I> l, out O o)
		{
			Int64 pos = l.Position;
			foreach(IParser<I,O> p in Parsers)
			{
				if (p.Parse(l, out o)) {return true;}
				l.Seek(pos);
			}
			o = default(O);
			return false;
		}
	}
}
