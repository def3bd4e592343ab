using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Common.Text.SentSep
{
	/// <summary>
	/// Tokenizer for sentence splitting. GetToken only looks ahead from curPos and Advance commits
	/// the token. Bookmarks save and restore the whole state for backtracking.
	/// </summary>
	public class Lexer
	{
		// represents a single stream that has been processed
		internal class LexerState
		{
			internal string pStream;
			internal int streamLen;
			internal int curPos;
			internal int newPos;
			internal Token curToken;

			internal LexerState()
			{
				pStream = null;
				curToken = new Token();
			}

			internal LexerState(LexerState ls)
			{
				pStream = ls.pStream;
				streamLen = ls.streamLen;
				curPos = ls.curPos;
				newPos = ls.newPos;
				curToken = ls.curToken;
			}
		};

		/// <summary>
		/// Shared by all lexers. One HashSet per language and list is loaded once and handed to
		/// every instance, so changing a set's contents affects every lexer of that language.
		/// </summary>
		private static Dictionary<string, HashSet<string>> _wordsetCache = new Dictionary<string, HashSet<string>>();
		private static object _wordsetCacheLock = new object();

		public HashSet<string> s_numbers;
		public HashSet<string> s_wordEnds;
		public HashSet<string> s_endAbbrs;
		public HashSet<string> s_firstWords;
		public HashSet<string> s_conjuncts;
		public HashSet<string> s_numIntros;
		public HashSet<string> s_abbrevs;
		public HashSet<string> s_bibleAbbrevs;
		public HashSet<string> s_titles;
		public HashSet<string> s_notEndWords;
		internal LexerState _curState;
		internal LexerState _bookmarkState;

		// language specific booleans
		internal string _language;
		internal bool _isChinese;
		internal bool _isJapanese;

		static Regex s_smiley = new Regex(@"^[>}]?[:;8%][\^-]?[)(>IoOD]");
		static Regex s_openTag = new Regex("^<[^>/=]+>");

		// 'language' must consist of only lower case alphabetic characters!
		private static HashSet<string> WordSet(string language, string name)
		{
			language = language.ToLowerInvariant();
			name = name.ToLowerInvariant();

			string key = language + "\t" + name;

			HashSet<string> wordset;
			lock (_wordsetCacheLock)
			{
				if (_wordsetCache.TryGetValue(key, out wordset))
					return wordset;
				
				wordset = new HashSet<string>(WordList(language, name));
				_wordsetCache[key] = wordset;
				return wordset;
			}
		}

		/// <summary>
		/// Reads the embedded resource
		/// "Common.Text.SentSep.WordLists.&lt;language&gt;.&lt;name&gt;.txt". A missing resource
		/// gives a null stream, and the StreamReader throws. Only lines starting L" that contain ",
		/// are used.
		/// </summary>
		private static IEnumerable<string> WordList(string language, string name)
		{
			using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Common.Text.SentSep.WordLists." + language + "." + name + ".txt"))
			using (StreamReader reader = new StreamReader(stream))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					string s = line.Trim();
					if (string.IsNullOrEmpty(s) || s.StartsWith("//") || !s.StartsWith("L\""))
						continue;
					int iEnd = s.IndexOf("\",");
					if (iEnd == -1)
						continue;

					// E.g. L"etc.", 1 yields etc., the text after L" up to the first ",.
					string strWord = s.Substring(2, iEnd - 2);
					yield return strWord;
				}
			}
		}
		
		// Is the string a typed parenthesized word that cannot end a sentence?
		public bool IsNotEndWord(string str, int len)
		{
			for (int i = 1; i < len; ++i)
			{
				if (StringUtils.IsHyphenButNotSoft(str[i]))
				{
					str = str.Substring(0, i);
					break;
				}
			}

			return s_notEndWords.Contains(str);
		}

		/// <summary>
		/// Outside Chinese and Japanese, a lower-case start returns false at once. The lookup stops
		/// at the first single quote, so "Don’t" is looked up as "Don".
		/// </summary>
		public bool IsLikelyFirstWord(string str, int len)
		{
			// if it doesn't look like English, don't bother
			if (!_isChinese && !_isJapanese && !Char.IsUpper(str[0]))
				return false;

			int i;
			// Look for the first quote char, which may be a left single quote.
			for (i = 0; i < len; i++)
			{
				if (StringUtils.IsSingleQuote(str[i]))
					break;
			}
			len = i;

			return s_firstWords.Contains(str.Substring(0, len));
		}

		public bool IsConjunction(string str, int len)
		{
			return s_conjuncts.Contains(str.Substring(0, len));
		}

		public bool IsNumIntro(string str, int len)
		{
			return s_numIntros.Contains(str.Substring(0, len).ToLowerInvariant());
		}

		public bool IsBibleAbbreviation(string str, int len)
		{
			return s_bibleAbbrevs.Contains(str.Substring(0, len));
		}

		/// <summary>
		/// With lowerCase true the word is title-cased first, so "MR" and "mr" are looked up as
		/// "Mr".
		/// </summary>
		public bool IsTitle(string str, int len, bool lowerCase)
		{
			if (!lowerCase)
				return s_titles.Contains(str.Substring(0, len));
			else
				return s_titles.Contains(TitleCase(str.Substring(0, len)));
		}

		public bool IsEndAbbreviation(string str, int len)
		{
			return s_endAbbrs.Contains(str.Substring(0, len));
		}

		public bool IsParenWordEnd(string str, int len)
		{
			return s_wordEnds.Contains(str.Substring(0, len));
		}

		public bool IsNumber0To9(string str, int len)
		{
			string strWordLower = str.Substring(0, len).ToLowerInvariant();
			return s_numbers.Contains(strWordLower);
		}

		/// <summary>
		/// Skips everything up to a hard hyphen after index 0, then leading digits: "5th" is looked
		/// up as "th", "x-Dr." as "Dr.". The rest is tried as is, then lower-cased if it starts
		/// upper case.
		/// </summary>
		public bool IsAbbreviation(string str, int len) // with or without terminal period!
		{
			// Skip any initial numerical prefix ("5th") or leading hyphen.
			int i;
			for (i = len - 1; i > 0; i--)
			{
				if (StringUtils.IsHyphenButNotSoft(str[i]))
				{
					i++;
					break;
				}
			}
			while (i < len && Char.IsNumber(str[i]))
				i++;

			// Check whole string.
			if (s_abbrevs.Contains(str.Substring(i, len - i)))
				return true;

			if (Char.IsUpper(str[i]) && s_abbrevs.Contains(str.Substring(i, len - i).ToLowerInvariant()))
				return true;

			// Check for abbreviations of the form .X.Y.Z. etc.	where X, Y, and Z are any character.
			int lenAfterNumerals = (len - i);
			// Matches alternating period and letter, at least two pairs, e.g. ".a.b".
			if (lenAfterNumerals >= 4 && lenAfterNumerals % 2 == 0)
			{
				int ichT = 0;
				for (ichT = 0; ichT < lenAfterNumerals; ichT++)
				{
					if (ichT % 2 == 0)
					{
						if (str[ichT + i] != '.')
							break;
					}
					else
					{
						if (!Char.IsLetter(str[ichT + i]))
							break;
					}
				}
				if (ichT >= lenAfterNumerals)
				{
					return true;
				}
			}

			// Check for e.g 1.1 abbreviations
			if (i > 0)
			{
				if (s_abbrevs.Contains(str.Substring(0, len)))
				{
					return true;
				}
			}

			return false;
		}

		public string TitleCase(string s)
		{
			if (s.Length == 0)
				return s;
			return char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();
		}

		public Lexer(string language)
		{
			_language = language;
			_LoadWordLists();
			_Clear();
		}

		public Lexer(string language, string stream, int len)
		{
			_language = language;
			_LoadWordLists();
			_Clear();
			SetStream(stream, len);
		}

		/// <summary>
		/// Chinese and Japanese are detected by exact name, case-insensitively. WordSet lower-cases
		/// the language too, so resource names use the lower-case form.
		/// </summary>
		void _LoadWordLists()
		{
			_isChinese = string.CompareOrdinal(_language.ToLowerInvariant(), "chinese") == 0;
			_isJapanese = string.CompareOrdinal(_language.ToLowerInvariant(), "japanese") == 0;

			s_numbers      = WordSet(_language, "numbers");
			s_wordEnds     = WordSet(_language, "wordend");
			s_endAbbrs     = WordSet(_language, "endabbr");
			s_firstWords   = WordSet(_language, "frstwrds");
			s_conjuncts    = WordSet(_language, "conjunct");
			s_numIntros    = WordSet(_language, "numintro");
			s_abbrevs      = WordSet(_language, "abbrev");
			s_bibleAbbrevs = WordSet(_language, "bible");
			s_titles       = WordSet(_language, "titles");
			s_notEndWords  = WordSet(_language, "notend");
		}

		// Whether a stream has been set.
		public bool IsInitialized
		{
			get
			{
				return _curState != null && _curState.pStream != null;
			}
		}

		// Set the stream to lex.
		public void SetStream(string stream, int len)
		{
			_curState = new LexerState()
				{
					pStream = stream,
					streamLen = len,
					curPos = 0,
					newPos = 0,
					curToken = new Token()
				};
		}

		// Get the current stream to lex.
		public string Stream
		{
			get
			{
				return _curState.pStream;
			}
		}

		// Get the next token in the stream.
		// This does NOT advance the stream! It just tells you
		// what the next token is!
		public void GetToken(ref Token token)
		{
			char ch;
			int ichT, lenT;
			Token.TokenType iTokType = Token.TokenType.Other;

			// Each call restarts from curPos, so repeated calls without Advance return the same
			// token.
			_curState.newPos = _curState.curPos;
			{
				if (_curState.newPos == _curState.streamLen)
				{
					// At the end the token has length 0 and newPos stays put, so every later call
					// returns EndOfStream too.
					token = new Token(_curState.pStream, Token.TokenType.EndOfStream, _curState.newPos, 0);
					goto Done;
				}
			}

			ch = _curState.pStream[_curState.newPos];
			if (StringUtils.IsEop(ch) || (ch == (char)0x0b)) // these are equivalent
			{
				token = new Token(_curState.pStream, Token.TokenType.EndOfParagraph, _curState.newPos, 1);
				_curState.newPos++;
				// A \r\n pair counts as a single end of paragraph.
				if (ch == '\r' && _curState.newPos < _curState.streamLen && _curState.pStream[_curState.newPos] == '\n')
				{
					token.Length = 2;
					_curState.newPos += 1;
				}
				goto Done;
			}

			// Characters left in the stream. IsSmiley uses this as its bound and replaces it with
			// the smiley's length.
			lenT = _curState.streamLen - _curState.newPos;

			if (IsSmiley(_curState.pStream, _curState.newPos, ref lenT))
			{
				token = new Token(_curState.pStream, Token.TokenType.Smiley, _curState.newPos, lenT);
				_curState.newPos += lenT;
				goto Done;
			}

			if (ch == 0x2026) // ellipsis
			{
				token = new Token(_curState.pStream, Token.TokenType.Ellipsis, _curState.newPos, 1);
				_curState.newPos += 1;
				goto Done;
			}

			if (IsRegularExclamationOrQuestionMark(ch))
			{
				token = new Token(_curState.pStream, Token.TokenType.EndPunctuation, _curState.newPos, 1);
				_curState.newPos += 1;
				goto Done;
			}

			if (IsFullStop(ch))
			{
				token = new Token(_curState.pStream, Token.TokenType.FullStop, _curState.newPos, 1);
				_curState.newPos += 1;
				goto Done;
			}

			// Swept up whitespace.
			if (char.IsWhiteSpace(ch))
			{
				ichT = _curState.newPos;
				_curState.newPos++;
				while (_curState.newPos < _curState.streamLen)
				{
					if (!char.IsWhiteSpace(_curState.pStream[_curState.newPos]))
						break;
					_curState.newPos += 1;
				}

				token = new Token(_curState.pStream, Token.TokenType.Gap, ichT, _curState.newPos - ichT);
				goto Done;
			}

			// ignore chars that are "right to left marks"  they
			// should not be used to do the sentence splitting.
			if (StringUtils.IsIgnoreOrIgnoreNonBreaking(ch))
			{
				ichT = _curState.newPos;
				_curState.newPos++;
				while (_curState.newPos < _curState.streamLen)
				{
					if (!StringUtils.IsIgnoreOrIgnoreNonBreaking(_curState.pStream[_curState.newPos]))
						break;
					_curState.newPos += 1;
				}
				token = new Token(_curState.pStream, Token.TokenType.Ignore, ichT, (_curState.newPos - ichT));
				goto Done;
			}

			lenT = _curState.streamLen - _curState.newPos;

			if (IsGroupBegin(_curState.pStream, _curState.newPos, ref lenT))
			{
				token = new Token(_curState.pStream, Token.TokenType.GroupBegin, _curState.newPos, lenT);
				_curState.newPos += lenT;
				goto Done;
			}

			lenT = _curState.streamLen - _curState.newPos;

			if (IsGroupEnd(_curState.pStream, _curState.newPos, ref lenT))
			{
				token = new Token(_curState.pStream, Token.TokenType.GroupEnd, _curState.newPos, lenT);
				_curState.newPos += lenT;
				goto Done;
			}

			if (StringUtils.IsQuote(ch) || StringUtils.IsChevron(ch))
			{
				token = new Token(_curState.pStream, Token.TokenType.Quote, _curState.newPos, 1);
				_curState.newPos += 1;
				goto Done;
			}

			// periods and ellipses: "....." "!..." and "...?" etc.
			if (IsPeriod(ch))
			{
				int ichTokenStart = 0, ichTokenEnd = 0;
				int iStates = 1;

				ichTokenStart = _curState.newPos;
				ichTokenEnd = _curState.newPos + 1;

				_curState.newPos++; // Skip first period

				char chNext;
				while (iStates > 0)
				{
					chNext = (_curState.newPos >= _curState.streamLen ? '\0' : _curState.pStream[_curState.newPos]);

					switch (iStates)
					{
						case 1:
							{
								if (char.IsWhiteSpace(chNext))
								{
									_curState.newPos += 1;
									iStates = 3;
								}
								else if (IsPeriod(chNext))
								{
									_curState.newPos++;
									iStates = 2;
								}
								else
								{
									iStates = -1;
								}
							}
							break;

						case 2:
							{
								// At most three unspaced periods are taken: "....." gives "..."
								// and leaves "..".
								if (_curState.newPos - ichTokenStart >= 3)
								{
									ichTokenEnd = _curState.newPos;
									iStates = -1;
								}
								else if (IsPeriod(chNext))
								{
									_curState.newPos += 1;
								}
								else
								{
									iStates = -1;
								}
							}
							break;

						case 3:
							{
								if (IsPeriod(chNext))
								{
									_curState.newPos++;
									iStates = 4;
								}
								else
								{
									iStates = -1;
								}
							}
							break;

						case 4:
							{
								// This counts the periods seen with single spaces between them: ".
								// . ." spans 5 chars, and 5 / 2 + 1 = 3. Three or five periods
								// mark a valid end; seven ends the token at once.
								int cPeriodsLastSegment = (_curState.newPos - ichTokenStart) / 2 + 1;

								// break for valid number of periods so far
								switch (cPeriodsLastSegment)
								{
									case 7:
										iStates = -1;
										ichTokenEnd = _curState.newPos;
										break;
									case 3:
									case 5:
										ichTokenEnd = _curState.newPos;
										break;
								}

								if (iStates > 0)
								{
									if (char.IsWhiteSpace(chNext))
									{
										_curState.newPos += 1;
										iStates = 3;
									}
									else
									{
										// We must have seen ". . . ."
										// Go back to our last known good spot.
										iStates = -1;
									}
								}
							}
							break;
					}
				}

				_curState.newPos = ichTokenEnd;

				// A one-char token is a plain full stop. "..." spans 3 chars and becomes Ellipsis;
				// ". . ." spans 5 and becomes SpacedEllipsis.
				if (ichTokenEnd - ichTokenStart == 1)
					iTokType = Token.TokenType.EndPunctuation;
				else if (_curState.newPos - ichTokenStart == 3)
					iTokType = Token.TokenType.Ellipsis;
				else
					iTokType = Token.TokenType.SpacedEllipsis;

				token = new Token(_curState.pStream, iTokType, ichTokenStart, (_curState.newPos - ichTokenStart));
				goto Done;
			}

			if (',' == ch || ';' == ch)
			{
				token = new Token(_curState.pStream, Token.TokenType.MiscPunctuation, _curState.newPos, 1);
				_curState.newPos += 1;
				goto Done;
			}

			// A colon before a digit starts a number token that includes the colon, e.g. ":30". ch
			// is swapped for the digit so the word branch below accepts it.
			if (':' == ch)
			{
				if (_curState.newPos + 1 < _curState.streamLen && char.IsNumber(_curState.pStream[_curState.newPos + 1]))
				{
					ch = _curState.pStream[_curState.newPos + 1];
				}
				else
				{
					token = new Token(_curState.pStream, Token.TokenType.MiscPunctuation, _curState.newPos, 1);
					_curState.newPos++;
					goto Done;
				}
			}

			// single words and abbreviations
			if (char.IsLetterOrDigit(ch))
			{
				int ichTokenStart = 0, ichTokenEnd = 0;
				int iState = 0;
				int ichStartParen = -1;

				ichTokenStart = _curState.newPos;

				while (iState >= 0)
				{
					// Note: it is legal for IsPeriod(ch) to be true and for newPos
					// to equal streamLen. We need to handle this case at the end
					// of the loop.
					ch = (_curState.newPos >= _curState.streamLen ? '\0' : _curState.pStream[_curState.newPos]);
					// A full-width or ideographic stop ends the token before it in every state,
					// leaving it for the next call.
					if (IsFullStop(ch))
					{
						iState = -1;
						break;
					}

					switch (iState)
					{
						case 0: // Reading number
							if (char.IsNumber(ch) || ch == ':')
							{
								_curState.newPos += 1;
								iState = 60;
							}
							else
							{
								_curState.newPos++;
								iState = 10;
							}
							break;

						case 10: // Expect letter
							if (IsPeriod(ch))
							{
								_curState.newPos += 1;
								iState = 20;
							}
							else if (StringUtils.IsSingleQuote(ch))
							{
								if (StringUtils.IsRightSingleQuote(ch))
								{
									_curState.newPos += 1;
									iState = 40;
								}
								else
									iState = -1;
							}
							else if (StringUtils.IsSoftHyphen(ch) || (char.IsLetterOrDigit(ch) && !StringUtils.IsIgnoreOrIgnoreNonBreaking(ch)) || StringUtils.IsHyphenButNotSoft(ch) || '@' == ch)
							{
								_curState.newPos += 1;
							}
							else if (ch == '(')
							{
								iState = 70;
							}
							else if (ch == '!' && IsAbbreviation(_curState.pStream.Substring(ichTokenStart), _curState.newPos + 1 - ichTokenStart))
							{
								_curState.newPos++;
								iState = -2;
							}
							else
							{
								iState = -1;
							}
							break;

						case 20: // Possibly expect possible abbreviation ending in period.
							if ((char.IsLetterOrDigit(ch) && !StringUtils.IsIgnoreOrIgnoreNonBreaking(ch)) || ch == '-')
							{
								_curState.newPos += 1;
								iState = 30;
							}
							else if (StringUtils.IsSingleQuote(ch))
							{
								if (StringUtils.IsRightSingleQuote(ch))
								{
									_curState.newPos += 1;
									iState = 40;
								}
								else
									iState = 50;
							}

							else
								iState = 50;
							break;

						case 30: // Definitely in abbreviation, but more hyphenated or otherwise fused words possible.
							if (IsPeriod(ch))
							{
								_curState.newPos += 1;
								iState = 20;
							}
							else if (StringUtils.IsSoftHyphen(ch) || (char.IsLetterOrDigit(ch) && !StringUtils.IsIgnoreOrIgnoreNonBreaking(ch)) || ch == '-')
							{
								_curState.newPos += 1;
							}
							else if (ch == '(')
							{
								iState = 70;
							}
							else
								iState = -1;
							break;

						case 40: // Some hyperlink behavior starts here.
							if ((char.IsLetterOrDigit(ch) && !StringUtils.IsIgnoreOrIgnoreNonBreaking(ch)) || StringUtils.IsSoftHyphen(ch) || ch == '-')
							{
								_curState.newPos += 1;
							}
							// In case the sequence is: 'http://www.example.com'.
							else if (StringUtils.IsRightSingleQuote(_curState.pStream[_curState.newPos - 1]) && IsPeriod(_curState.pStream[_curState.newPos - 2]))
							{
								// newPos - 1 is the quote only on the first step in this state, so
								// this fires only when the quote directly follows a period. The
								// word is then judged without the quote.
								_curState.newPos -= 1; // Eat the quote character.
								iState = 50;
							}
							else if (ch == '(')
							{
								iState = 70;
							}
							else
								iState = -1;
							break;

						// newPos is just past the period here, so each lookup includes it. If none
						// matches, the period is given back and lexed as its own token.
						case 50:
							if (IsTitle(_curState.pStream.Substring(ichTokenStart), _curState.newPos - ichTokenStart, false))
								iState = -3;
							else if (IsAbbreviation(_curState.pStream.Substring(ichTokenStart), _curState.newPos - ichTokenStart))
								iState = -2;
							else if (IsTitle(_curState.pStream.Substring(ichTokenStart), _curState.newPos - ichTokenStart, true))
								iState = -3;
							else if (IsBibleAbbreviation(_curState.pStream.Substring(ichTokenStart), _curState.newPos - ichTokenStart))
								iState = -5;
							else
							{
								_curState.newPos--;
								iState = -1;
							}
							break;

						case 60: // Reading digits of a number
							if (char.IsNumber(ch))
							{
								_curState.newPos += 1; // Stay in this state
							}
							else if (IsPeriod(ch) || ch == '-' || ch == ':' || ch == ',')
							{
								_curState.newPos++;
								iState = 61;
							}
							else
							{
								iState = 66;
							}
							break;

						case 61: // After a separator within a number
							if (char.IsNumber(ch))
							{
								_curState.newPos += 1;
								iState = 60;
							}
							else if (IsPeriod(ch) && IsPeriod(_curState.pStream[_curState.newPos - 1]))
							{
								_curState.newPos += 1; // Stay in this state
							}
							else
							{
								// The separator does not belong to the number.
								_curState.newPos--;
								iState = 66;
							}
							break;

						case 66: // After a number
							// Letters after digits continue as a word, as in "5th".
							if (char.IsLetter(ch))
							{
								_curState.newPos += 1;
								iState = 10;
							}
							else if (StringUtils.IsSingleQuote(ch))
							{
								if (StringUtils.IsRightSingleQuote(ch))
								{
									_curState.newPos += 1;
									iState = 40;
								}
								else
									iState = -1;
							}
							else if (IsPeriod(ch))
							{
								// A number followed by a period, as in "3.", becomes one NumPeriod
								// token.
								_curState.newPos++;
								iState = -6;
							}
							else if (ch == '(')
							{
								iState = 70;
							}
							else
								iState = -1;
							break;

						case 70: // Within parentheses - any initial state.
							// ichStartParen points just after "(".
							ichStartParen = ++_curState.newPos;
							iState = 71;
							break;

						case 71: // Within parentheses - expecting possibly abbreviation ending in period.
							// Letters and ")" are taken only when the wordend list holds those
							// letters, e.g. "word(s)" if "s" is listed. Otherwise the token ends
							// before "(".
							if (char.IsLetter(ch))
							{
								_curState.newPos += 1; // Stay in this state
							}
							else if (ch == ')')
							{
								// Note that no whitespace is permitted between last letter and closing parenthesis.
								if (_curState.newPos > ichStartParen && IsParenWordEnd(_curState.pStream.Substring(ichStartParen), _curState.newPos - ichStartParen))
								{
									_curState.newPos++;
									iState = -1;
								}
								else
								{
									// Resurrect state - in case what we have is (Honda-)blah.
									_curState.newPos = ichStartParen - 1;
									iState = -1;
								}
							}
							else
							{
								// Resurrect state - we expect to letters!
								// Been there, come back to resurrect.
								_curState.newPos = ichStartParen - 1;
								iState = -1;
							}
							break;

						// Not reached by negative states, since the loop ends once iState is below
						// 0.
						default:
							break; // Untested states.
					} // end of switch
				} // end of while (loop)

				switch (iState)
				{
					case -1:
						iTokType = Token.TokenType.Word;
						break;
					case -2:
						iTokType = Token.TokenType.Abbreviation;
						break;
					case -3:
						iTokType = Token.TokenType.Title;
						break;
					case -5:
						iTokType = Token.TokenType.BibleAbbreviation;
						break;
					case -6:
						iTokType = Token.TokenType.NumPeriod;
						break;
					default:
						break;
				}

				token = new Token(_curState.pStream, iTokType, ichTokenStart, (_curState.newPos - ichTokenStart));
				goto Done;
			}
			// we have exhausted all other options, so if we haven't
			// encountered a bad one (.e.g control character) then we
			// must have an "other" char now

			token = new Token(_curState.pStream, Token.TokenType.Other, _curState.newPos, 1);
			_curState.newPos += 1;
		
			Done:
			_curState.curToken = new Token(token);
		}   // end of GetToken()

		// advance to fetch the next token in the stream
		public void Advance()
		{
			// Commits the position found by the last GetToken. A second Advance without GetToken
			// changes nothing.
			_curState.curPos = _curState.newPos;
			_curState.curToken.Clear();
		}

		public void SetBookmark()
		{
			// The copy lets later GetToken and Advance calls move on without disturbing the saved
			// position.
			_bookmarkState = new LexerState(_curState);
		}

		public void GotoBookmark()
		{
			// Requires SetBookmark first. After _Clear or ClearBookmark, _bookmarkState is null
			// and copying it throws.
			_curState = new LexerState(_bookmarkState);
		}

		public void ClearBookmark()
		{
			_bookmarkState = null;
		}

		public bool IsBookmarkSet
		{
			get
			{
				return (_bookmarkState != null);
			}
		}

		// Clear data we've loaded.
		internal void _Clear()
		{
			// Leaves an empty current state and no bookmark, so IsInitialized and IsBookmarkSet
			// are false.
			_curState = new LexerState();
			_bookmarkState = new LexerState();
			_curState.pStream = _bookmarkState.pStream = null;
			_curState.streamLen = _bookmarkState.streamLen = 0;
			_curState.curPos = _bookmarkState.curPos = 0;
			_curState.newPos = _bookmarkState.newPos = 0;
			_curState.curToken.Clear();
			_bookmarkState = null;
		}

		public static bool IsSmiley(string str, int pos, ref int remaining)
		{
			// If this is a smiley, set 'remaining' to its length and
			// return 'true'.  Otherwise, return false.
			// First char must be one of ":;8%" or one of those preceded by > or }
			int ichCur = pos;
			// remaining comes in as chars left and leaves as the smiley length. For ":-)" with 10
			// left, cchRemaining falls to 7 and remaining becomes 3. Each step checks cchRemaining
			// before reading, so no char past the bound is read.
			char ch = str[ichCur];
			int cchRemaining = remaining;
			if (ch == '>' || ch == '}')
			{
				if (--cchRemaining == 0)
					return false;
				ch = str[++ichCur];
			}

			if (ch != ':' && ch != ';' && ch != '8' && ch != '%')
				return false;

			if (--cchRemaining == 0)
				return false;
			ch = str[++ichCur];
			if (ch == '-' || ch == '^')
			{
				if (--cchRemaining == 0)
					return false;
				ch = str[++ichCur];
			}

			// Valid last chars are ) ( > I o O D
			if (ch != ')' && ch != '(' && ch != '>' && ch != 'I' && ch != 'o' && ch != 'O' && ch != 'D')
				return false;

			--cchRemaining;
			++ichCur;
			// Don't recognize a sequence of 8)
			if ((ichCur - pos) == 2 && str[pos] == '8')
			{
				// 8)
				if (str[pos + 1] == '0' || str[pos + 1] == ')')
					return false;
			}

			remaining -= cchRemaining;

			return true;
		}

		// returns TRUE if this is an exclamation mark or a question mark that should end a sentence
		public static bool IsRegularExclamationOrQuestionMark(char ch)
		{
			switch (ch)
			{
				case '!': // standard "bang" character
				case '?': // standard question mark
				case '\u01c3': // LATIN LETTER RETROFLEX CLICK, but typically confused as an X (exclamation) in Ethiopian
				case '\u037e': // GREEK QUESTION MARK
				case '\u055c': // ARMENIAN EXCLAMATION MARK
				case '\u055e': // ARMENIAN QUESTION MARK
				case '\u061f': // ARABIC QUESTION MARK
				case '\u203c': // DOUBLE EXCLAMATION MARK
				case '\u2762': // HEAVY EXCLAMATION MARK ORNAMENT
					return true;
			}
			return false;
		}

		// returns TRUE if this is a character that typically ends a sentence, except when it is the end of
		// a abbreviation.
		public static bool IsFullStop(char ch)
		{
			switch (ch)
			{
				case '\u0589': // it can be ambiguous with ARMENIAN HYPEN which is the same character.
				case '\u3002': // IDEOGRAPHIC FULL STOP
				case '\ufe56': // SMALL QUESTION MARK
				case '\ufe57': // SMALL EXCLAMATION MARK
				case '\uff01': // FULLWIDTH EXCLAMATION MARK
				case '\uff0e': // FULLWIDTH FULL STOP
				case '\uff1f': // FULLWIDTH QUESTION MARK
				case '\uff61': // HALVEWIDTH IDEOGRAPHIC FULL STOP
					return true;
			}
			return false;
		}

		/// <summary>
		/// Only ASCII "." counts here. Full-width and ideographic stops go through IsFullStop and
		/// never join a word token.
		/// </summary>
		public static bool IsPeriod(char ch)
		{
			return (ch == '.');
		}

		public static bool IsGroupBegin(string pchOrig, int ich, ref int pcch)
		{
			// pcch changes only on success.
			char ch = pchOrig[ich++];
			if ('(' == ch || '[' == ch || '{' == ch)
			{
				pcch = 1;
				return true;
			}

			System.Text.RegularExpressions.Match m = s_openTag.Match(pchOrig.Substring(ich));
			if (m.Success)
			{
				pcch = m.Length;
				return true;
			}

			return false;
		}

		public static bool IsGroupEnd(string pchOrig, int ich, ref int pcch)
		{
			// A self-closing tag such as "<br/>" is one token of length 5. Whitespace or ">"
			// before "/>" rejects it. The scan runs to the end of the string, not to len, and
			// stops at Length - 2 so pchOrig[i + 1] stays in range.
			int ichStart = ich;
			char ch = pchOrig[ich++];
			if (')' == ch || ']' == ch || '}' == ch)
			{
				pcch = 1;
				return true;
			}

			if ('<' == ch)
			{
				for (int i = ichStart + 1; i < pchOrig.Length - 1; i++)
				{
					ch = pchOrig[i];
					if (char.IsWhiteSpace(ch))
						return false;
					if (ch == '/' && pchOrig[i + 1] == '>')
					{
						pcch = i + 2 - ichStart;
						return true;
					}
					if (ch == '>')
						return false;
				}
			}

			return false;
		}
	};
}
