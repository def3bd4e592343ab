using System;

namespace Common.ParserGenerator
{
    /// <summary>
    /// Parses an O from the input at the lexer's position; on failure the position is undefined
    /// (the combinators seek back).
    /// </summary>
    public interface IParser<I, O> where I : IEquatable<I>
    {
        /// <summary>
        /// On false, neither o nor the lexer position is to be relied on; callers seek back.
        /// </summary>
        bool Parse(ILexer<I> l, out O o);
    }

    /// <summary>
    /// The input of the parsers: a sequence of I that can be moved through and sought back in.
    /// </summary>
    public interface ILexer<I> where I : IEquatable<I>
    {
        long Position { get; }
        /// <summary>
        /// Takes a value previously read from Position.
        /// </summary>
        void Seek(long position);
        bool MoveNext();
        bool EndOfStream { get; }
        string DebugInfo();
    }

    /// <summary>
    /// Which parser events a DebugParser writes out.
    /// </summary>
    [Flags]
    public enum DebugEvents
    {
        /// <summary>
        /// Values combine as bits; e.g. Entered | Failed is 5.
        /// </summary>
        None = 0,
        Entered = 1,
        Succeeded = 2,
        Failed = 4,
    }
}
