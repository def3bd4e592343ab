/*
 * Succeeds with Value only when no input remains. If a further token exists, it rewinds past that
 * token and fails.
 */
using System;

namespace Common.ParserGenerator
{
	public class EndParser<I,O> : IParser<I,O> where I : IEquatable<I>
	{
		public O Value;

		public bool Parse (ILexer<I> l, out O o)
		{
			Int64 pos = l.Position;
			if (l.EndOfStream || !l.MoveNext()) 
			{
				o = Value;
				return true;
			}
			l.Seek(pos);
			o = default(O);
			return false;
		}
	}
}
