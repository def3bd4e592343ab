/*
 * Runs the inner parser and, only on success, maps its output through F. A failed parse never
 * calls F.
 */
using System;

namespace Common.ParserGenerator
{
	public class ApplyParser<I,O1,O2> : IParser<I,O2> where I : IEquatable<I>
	{
		public IParser<I, O1> P;
		public Func<O1, O2> F;

		public bool Parse (ILexer<I> l, out O2 o)
		{
			O1 o1;
			if (!P.Parse (l, out o1)) 
			{
				o = default(O2);
				return false;
			}
			o = F(o1);
			return true;
		}
	}
}
