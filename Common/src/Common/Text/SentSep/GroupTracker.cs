using System.Collections.Generic;
using System.Linq;

namespace Common.Text.SentSep
{
	// Keeps the open brackets of the sentence being read, innermost on top.
	public class GroupTracker
	{
		private struct Group
		{
			public char Opening;
			public int Position;
		}

		private readonly Stack<Group> _groups;

		public GroupTracker()
		{
			_groups = new Stack<Group>();
		}

		public GroupTracker(GroupTracker other)
		{
			_groups = new Stack<Group>(other._groups.ToArray().Reverse());
		}

		public void Reset()
		{
			_groups.Clear();
		}

		public bool HasUnmatchedOpeningGroups
		{
			get { return _groups.Count > 0; }
		}

		// Where the innermost open group starts; 0 when none is open.
		public int TopPosition
		{
			get { return _groups.Count > 0 ? _groups.Peek().Position : 0; }
		}

		// Opens a group for a GroupBegin token and closes the innermost one for a GroupEnd token.
		// Returns true when a closing bracket does not match the innermost opening one (or none is open);
		// chOpening is then that opening bracket.
		public bool IsMismatchedGroup(Token token, Token prevToken, ref char chOpening)
		{
			char ch = token.FirstChar;
			if (token.GetTokenType() == Token.TokenType.GroupBegin)
			{
				_groups.Push(new Group { Opening = ch, Position = token.Start });
				return false;
			}
			if (token.GetTokenType() != Token.TokenType.GroupEnd)
				return false;
			if (_groups.Count == 0)
				return true;
			chOpening = _groups.Peek().Opening;
			if (Closes(chOpening) != ch)
				return true;
			_groups.Pop();
			return false;
		}

		private static char Closes(char chOpening)
		{
			switch (chOpening)
			{
				case '(': return ')';
				case '[': return ']';
				case '{': return '}';
				default: return chOpening; // <tag> ... <tag/>
			}
		}
	}
}
