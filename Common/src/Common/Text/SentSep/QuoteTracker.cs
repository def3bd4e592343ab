namespace Common.Text.SentSep
{
	// Counts the quotes (double, single, chevrons) opened in the sentence being read and not yet closed,
	// and notes a closing quote that had no opening one.
	public class QuoteTracker
	{
		private int _openDouble;
		private int _openSingle;
		private int _openChevron;
		private bool _unmatchedClosingDouble;
		private bool _unmatchedClosingSingle;
		private bool _unmatchedClosingChevron;

		public QuoteTracker()
		{
		}

		public QuoteTracker(QuoteTracker other)
		{
			_openDouble = other._openDouble;
			_openSingle = other._openSingle;
			_openChevron = other._openChevron;
			_unmatchedClosingDouble = other._unmatchedClosingDouble;
			_unmatchedClosingSingle = other._unmatchedClosingSingle;
			_unmatchedClosingChevron = other._unmatchedClosingChevron;
		}

		public void Reset()
		{
			ResetDouble();
			ResetSingle();
			ResetChevron();
		}

		public void ResetDouble()
		{
			_openDouble = 0;
			_unmatchedClosingDouble = false;
		}

		public void ResetSingle()
		{
			_openSingle = 0;
			_unmatchedClosingSingle = false;
		}

		public void ResetChevron()
		{
			_openChevron = 0;
			_unmatchedClosingChevron = false;
		}

		// fOpening: the quote stands before the text it quotes (after a gap, or at the start).
		// fSingleQuote: a single quote joined to the letters after it (an apostrophe, not a quote).
		// fTokenIsNumeric: a number follows, as in '99.
		public void FoundQuote(Token token, bool fOpening, bool fSingleQuote, bool fTokenIsNumeric)
		{
			char ch = token.FirstChar;
			if (StringUtils.IsChevron(ch))
			{
				if (StringUtils.IsChevronOpen(ch))
					_openChevron++;
				else if (_openChevron > 0)
					_openChevron--;
				else
					_unmatchedClosingChevron = true;
			}
			else if (StringUtils.IsDoubleQuote(ch))
			{
				if (fOpening && StringUtils.IsLeftDoubleQuote(ch))
					_openDouble++;
				else if (_openDouble > 0)
					_openDouble--;
				else
					_unmatchedClosingDouble = true;
			}
			else if (StringUtils.IsSingleQuote(ch))
			{
				if (fSingleQuote || (fOpening && fTokenIsNumeric))
					return;
				if (fOpening && StringUtils.IsLeftSingleQuote(ch))
					_openSingle++;
				else if (_openSingle > 0)
					_openSingle--;
				else
					_unmatchedClosingSingle = true;
			}
		}

		// A word that ends in a single quote closes an open single quote.
		public bool CheckForClosingSingleQuote(Token token)
		{
			if (token.Length < 2 || !StringUtils.IsRightSingleQuote(token.Stream[token.Start + token.Length - 1]))
				return false;
			if (_openSingle > 0)
				_openSingle--;
			else
				_unmatchedClosingSingle = true;
			return true;
		}

		public bool UnmatchedOpening()
		{
			return _openDouble > 0 || _openSingle > 0 || _openChevron > 0;
		}

		public bool UnmatchedClosingDouble()
		{
			return _unmatchedClosingDouble;
		}

		public bool UnmatchedClosingSinglePossible()
		{
			return _unmatchedClosingSingle;
		}

		public bool UnmatchedClosingChevron()
		{
			return _unmatchedClosingChevron;
		}
	}
}
