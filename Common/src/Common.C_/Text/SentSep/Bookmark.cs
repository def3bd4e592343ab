/*
 * Bookmark holds a Set flag, word, word-character and non-space-character counts, and its own new
 * GroupTracker, QuoteTracker and three Token instances.
 */
namespace Common.Text.SentSep
{
	public class Bookmark
	{
		public bool Set;
		public int Words;
		public int WordChars;
		public int NonSpaceChars;
		public GroupTracker GroupTracker = new GroupTracker();
		public QuoteTracker QuoteTracker = new QuoteTracker();
		public Token Token = new Token();
		public Token PrevToken = new Token();
		public Token PrevPrevToken = new Token();
	}
}
