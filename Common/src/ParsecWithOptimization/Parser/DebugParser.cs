/*
 * Wraps a parser to trace it on the console. DebugStatics holds a shared nesting depth and an
 * event mask. Each wrapper logs its entry, success or failure with the position, depth dots and
 * name, as the mask allows.
 */
using System;

namespace Common.ParserGenerator
{
	public class DebugStatics
	{
		public static int Depth;
		public static DebugEvents Events;
	}
	public class DebugParser<I,O> : IParser<I,O> where I : IEquatable<I>
	{
		public String Name;
		public IParser<I,O> Parser;

		public Boolean Parse (ILexer<I> l, out O o)
		{
			if ((DebugStatics.Events & DebugEvents.Entered) != 0)
				Console.WriteLine ("{0,10} ??? {1,20} {2,20}", l.Position, PrintDepth(), Name);
			DebugStatics.Depth++;
			Boolean b;
			// The finally block restores Depth even when the inner parser throws, so later trace
			// lines keep the right indentation.
			try
			{
				b = Parser.Parse (l, out o);
			} finally
			{
				DebugStatics.Depth--;
			}
			if (b && (DebugStatics.Events & DebugEvents.Succeeded) != 0) 
				Console.WriteLine ("{0,10} +++ {1,20} {2,20} {3}", l.Position, PrintDepth(), Name, l.DebugInfo());
			else if (!b && (DebugStatics.Events & DebugEvents.Failed) != 0) 
				Console.WriteLine ("{0,10} --- {1,20} {2,20} {3}", l.Position, PrintDepth(), Name, l.DebugInfo());
			return b;
		}

		private String PrintDepth()
		{
			var res = new System.Text.StringBuilder();
			// Each level adds two dots, so a depth of 3 prints six dots.
			for (int x = 0; x < DebugStatics.Depth; x++)
				res.Append("..");
			return res.ToString();
		}
	}
}
