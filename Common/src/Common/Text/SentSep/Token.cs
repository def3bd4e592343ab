/*
 * A token is a typed span of a source string: Start and Length index into Stream, which several
 * tokens can share. Text and FirstChar read that span, and Clear returns a token to the Null type
 * with no stream.
 */
using System;

namespace Common.Text.SentSep
{
	// A span of the stream the Lexer has classified.
	public class Token
	{
		public enum TokenType
		{
			Null,
			Word,
			NumPeriod,
			Abbreviation,
			BibleAbbreviation,
			Title,
			Gap,
			Ignore,
			EndOfParagraph,
			EndOfStream,
			EndPunctuation,
			FullStop,
			Ellipsis,
			SpacedEllipsis,
			Smiley,
			MiscPunctuation,
			GroupBegin,
			GroupEnd,
			Quote,
			Other
		}

		internal TokenType _tt;

		public string Stream { get; private set; }
		public int Start { get; private set; }
		public int Length { get; set; }

		public Token()
		{
			Clear();
		}

		public Token(Token token)
		{
			_tt = token._tt;
			Stream = token.Stream;
			Start = token.Start;
			Length = token.Length;
		}

		public Token(string stream, TokenType tt, int start, int length)
		{
			_tt = tt;
			Stream = stream;
			Start = start;
			Length = length;
		}

		public TokenType Type
		{
			get { return _tt; }
			set { _tt = value; }
		}

		public TokenType GetTokenType()
		{
			return _tt;
		}

		public string Text
		{
			// A cleared token has a null Stream and gives an empty string.
			get { return Stream == null ? string.Empty : Stream.Substring(Start, Length); }
		}

		public char FirstChar
		{
			// Returns '\0' when Length is 0, so a cleared token never reads its null Stream.
			get { return Length > 0 ? Stream[Start] : '\0'; }
		}

		// A number as the Lexer reads one: digits, with separators (.,:-) between them.
		public bool IsNumeric()
		{
			// The first char must be a digit, and later ones may also be separators: "12,5" and
			// "5-" pass, while ",5" and "1a" fail.
			if (Length == 0 || !char.IsDigit(Stream[Start]))
				return false;
			for (int i = Start; i < Start + Length; i++)
			{
				char ch = Stream[i];
				if (!char.IsDigit(ch) && ch != '.' && ch != ',' && ch != ':' && ch != '-')
					return false;
			}
			return true;
		}

		public bool CaseInsensitiveCompare(string s)
		{
			return string.Compare(Text, s, StringComparison.OrdinalIgnoreCase) == 0;
		}

		public void Clear()
		{
			_tt = TokenType.Null;
			Stream = null;
			Start = 0;
			Length = 0;
		}
	}
}
