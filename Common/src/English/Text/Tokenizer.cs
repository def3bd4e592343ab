/*
 * Splits raw text into space-separated tokens by streaming its characters through a fixed chain of
 * character transducers built in the EuroparlToker constructor. Each transducer is a lazy iterator
 * over chars, and TransducerSet composes them so each stage consumes the previous stage's output.
 * Nothing runs until Tokenize enumerates the chain into a string. Several stages depend on earlier
 * ones: edge padding lets boundary rules fire at the ends, and dot runs are hidden behind MULTIDOT
 * placeholders so period splitting ignores them until the final stages turn them back into dots.
 * StringTransformTransducer does multi-pattern replacement with a trie and per-prefix backoff
 * table rebuilt on each call.
 */
namespace Common.Text
{
    using System;
	using System.Collections.Generic;
    using System.Collections;
    using System.Linq;
    using System.Text;
    using Common.Collections;
    using Common.Utils;

	/// <summary>
	/// The tokenizer's pipeline is fixed at construction; only the language string and the
	/// punctuation flag change which stages are added.
	/// </summary>
	public class EuroparlToker : ITokenizer
	{
        /// <summary>
        /// Holds the composed chain; stages run in the order they were added.
        /// </summary>
        protected TransducerSet m_ts;

		/// <summary>
		/// An empty language matches neither language branch, so every apostrophe is padded with
		/// spaces on both sides.
		/// </summary>
		public EuroparlToker(bool fRemovePunc) : this("", fRemovePunc) { }

        public EuroparlToker(string langauge, bool fRemovePunc)
        {
            m_ts = new TransducerSet();

            // Padding both ends with a space lets rules that test for a neighbouring space (period
            // splitting, punctuation removal) also apply at the start and end of the text;
            // Tokenize trims the padding off again.
            m_ts.AddTransducer(new PadEdgesTransducer());
            m_ts.AddTransducer(new SplitSpecials());
            // Runs before comma and period handling so that runs of two or more dots become
            // placeholder words those stages leave alone.
            m_ts.AddTransducer(new CollapseMultidotTransudcer());
            m_ts.AddTransducer(new CommaNormalize());
            m_ts.AddTransducer(new CharReplace('`', '\''));
            m_ts.AddTransducer(new NormalizeQuotes());

            // The language code is compared exactly, so "EN" or "en-GB" take the default branch.
            if (langauge == "en")
            {
                m_ts.AddTransducer(new ContractionSplitterRight());
            }
            else if (langauge == "it" || langauge == "fr")
            {
                m_ts.AddTransducer(new ContractionSplitterLeft());
            }
			else
			{
				// Default handling makes every apostrophe its own token.
				m_ts.AddTransducer(new StringTransformTransducer("'", " ' "));
			}

            // Must run after the placeholders exist; otherwise a word ending in ".." would have
            // only its last dot split off.
            m_ts.AddTransducer(new PeriodNormalizer());
            m_ts.AddTransducer(new NormalizeSpaceTransducer());
            // The longer placeholder must be replaced first: "MULTIDOT" is a prefix of
            // "MULTIDOTDOT", so replacing it first would turn the longer one into "..DOT".
            m_ts.AddTransducer(new StringTransformTransducer("MULTIDOTDOT", "..."));
            m_ts.AddTransducer(new StringTransformTransducer("MULTIDOT", ".."));

            // Added last so it sees fully spaced tokens, including the restored dot runs.
            if (fRemovePunc)
                m_ts.AddTransducer(new EatPuncTokens());
        }

        /// <summary>
        /// Example: "Hello, world." gives "Hello , world ." once the padding spaces are trimmed.
        /// </summary>
        public string Tokenize(string s)
        {
            return m_ts.Transduce(s).Trim();
        }

        /// <summary>
        /// Keeps the transducers both as one composed chain for normal use and as an ordered list
        /// for stage-by-stage debugging.
        /// </summary>
        public class TransducerSet
        {
            /// <summary>
            /// Null until the first AddTransducer call; after that, each addition wraps the
            /// previous chain.
            /// </summary>
            protected ICharTransducer m_ict;
            protected List<ICharTransducer> m_lict = new List<ICharTransducer>();

            /// <summary>
            /// With no transducers the input string is returned as is.
            /// </summary>
            public string Transduce(string s)
            {
                if (m_ict == null)
                    return s;

                // Enumerating here pulls each character through every stage in turn, so no
                // intermediate string is built.
                var sb = new StringBuilder(s.Length);
                foreach (var x in m_ict.Transduce(s))
                    sb.Append(x);
                return sb.ToString();
            }

            /// <summary>
            /// Fully materializes the output of each stage and logs it. This gives the same result
            /// as Transduce but shows where a stage changes the text.
            /// </summary>
            public string DebugTransduce(string s)
            {
                Logger.WriteLine(s);
                foreach (ICharTransducer ict in m_lict)
                {
                    List<char> l = new List<char>(ict.Transduce(s));
                    s = new string(l.ToArray());
                    Logger.WriteLine(s);
                }
                return s;
            }

            /// <summary>
            /// Wrapping the old chain as the first argument makes the newly added transducer run
            /// after all earlier ones.
            /// </summary>
            public void AddTransducer(ICharTransducer ict)
            {
                if (m_ict == null)
                    m_ict = ict;
                else
                    m_ict = new ComposedTransudcer(m_ict, ict);
                m_lict.Add(ict);
            }
        }

        /// <summary>
        /// Runs the first transducer, then feeds its output into the second. Both are lazy, so
        /// characters flow through one at a time.
        /// </summary>
        public class ComposedTransudcer : ICharTransducer
        {
            protected ICharTransducer m_ict1;
            protected ICharTransducer m_ict2;

            public ComposedTransudcer(ICharTransducer ict1, ICharTransducer ict2)
            {
                m_ict1 = ict1;
                m_ict2 = ict2;
            }

            public IEnumerable<char> Transduce(IEnumerable<char> e)
            {
                return m_ict2.Transduce(m_ict1.Transduce(e));
            }
        }

        /// <summary>
        /// Removes tokens made of a single punctuation character between spaces. Example: "a , b"
        /// becomes "a b", while "a ,, b" keeps ",," because the second comma is not a space.
        /// </summary>
        public class EatPuncTokens : ICharTransducer
        {
            public IEnumerable<char> Transduce(IEnumerable<char> e)
            {
                // fInWord is set from whether the previous character was a space, so it is true at
                // the start of a token, not inside one. fCleanLaterSpace is true while a
                // punctuation character is held in cNext.
                bool fInWord, fCleanLaterSpace, fIsSpace, fIsPunct;
                char cNext = ' ';

                fInWord = fCleanLaterSpace = false;
                foreach (var x in e)
                {
                    fIsSpace = x == ' ';
                    fIsPunct = char.IsPunctuation(x);

                    // At a token start: a space passes through, a punctuation character is held
                    // back, and any other character is emitted.
                    if (fInWord)
                    {
                        fCleanLaterSpace = false;

                        if (fIsSpace)
                        {
                            yield return x;
                            continue;
                        }
                        else if (fIsPunct)
                        {
                            // The punctuation is withheld until the next character shows whether
                            // it stands alone.
                            fInWord = false;
                            fCleanLaterSpace = true;
                            cNext = x;
                            continue;
                        }
                        else
                        {
                            yield return x;
                            fInWord = false;
                            continue;
                        }
                    }
                    else if (fCleanLaterSpace)
                    {
                        // A space right after the held punctuation means it was a one-character
                        // token. The punctuation and this space are both dropped, and the state
                        // stays at a token start.
                        if (fIsSpace)
                        {
                            fInWord = true;
                            fCleanLaterSpace = false;
                            continue;
                        }
                        else
                        {
                            // The token continues, so the held punctuation is emitted before the
                            // current character.
                            yield return cNext;
                        }
                    }

                    // Inside a token, characters pass through; a space marks the next character as
                    // a token start.
                    yield return x;
                    fInWord = fIsSpace;
                    fCleanLaterSpace = false;
                    continue;
                }
            }
        }

        /// <summary>
        /// Pads commas with spaces except between digits. Example: "1,000" stays "1,000", "a,b"
        /// gives "a , b", and "5, x" gives "5 , x".
        /// </summary>
        public class CommaNormalize : ICharTransducer
        {
            /// <summary>
            /// Digit means the last character was a digit. DigitComma means a comma after a digit
            /// is being held until the next character is known.
            /// </summary>
            private enum State
            {
                Base,
                Digit,
                DigitComma
            }

            public IEnumerable<char> Transduce(IEnumerable<char> e)
            {

                State state = State.Base;
                foreach (var x in e)
                {
                    bool fIsDigit = '0' <= x && x <= '9';
                    bool fIsComma = x == ',';

                    switch (state)
                    {
                        // A comma here is padded at once. A digit starts number tracking; a comma
                        // does not, since it is not a digit.
                        case State.Base:
                            if (fIsComma)
                            {
                                yield return ' ';
                                yield return ',';
                                yield return ' ';
                            }
                            else
                                yield return x;

                            if (fIsDigit)
                                state = State.Digit;
                            break;

                        // The comma is not emitted yet; the next character decides whether it is a
                        // thousands separator.
                        case State.Digit:
                            if (fIsComma)
                            {
                                state = State.DigitComma;
                                break;
                            }
                            else if (fIsDigit)
                                state = State.Digit;
                            else
                                state = State.Base;
                            yield return x;
                            break;

                        // A digit after the held comma keeps it unpadded inside the number. Any
                        // other character gets the comma padded before it.
                        case State.DigitComma:
                            if (fIsDigit)
                            {
                                yield return ',';
                                yield return x;
                            }
                            else
                            {
                                yield return ' ';
                                yield return ',';
                                yield return ' ';
                                yield return x;
                            }
                            // Continues number tracking only when the current character is a
                            // digit.
                            state = fIsDigit ? State.Digit : State.Base;
                            break;

                    }
                }

                // A comma held at the very end followed a digit but ends no number, so it is
                // padded.
                if (state == State.DigitComma)
                {
                    yield return ' ';
                    yield return ',';
                    yield return ' ';
                }
            }
        }

        public class NormalizeQuotes : ICharTransducer
        {
            public IEnumerable<char> Transduce(IEnumerable<char> e)
            {
                bool fInOpen, fInClose, fCurrOpen, fCurrClose;
                fInOpen = fInClose = false;
                foreach (var x in e)
                {
                    fCurrClose = fCurrOpen = false;
                    if ((fInOpen && fCurrClose) || (fInClose && fCurrOpen))
                    {
                        yield return '\"';
                    }
                    else
                    {
                        yield return x;
                    }
                    fInOpen = fCurrOpen;
                    fInClose = fCurrClose;
                }
            }
        }

        /// <summary>
        /// Implementations map a character stream to another stream whose length may differ; every
        /// stage here uses lazy yield iterators.
        /// </summary>
        public interface ICharTransducer
        {
            IEnumerable<char> Transduce(IEnumerable<char> e);
        }

        /// <summary>
        /// English contraction rule. An apostrophe between two letters starts the following token,
        /// so "don't" gives "don 't" and "John's" gives "John 's". Other apostrophes become
        /// separate tokens.
        /// </summary>
        public class ContractionSplitterRight : ICharTransducer
        {
            public IEnumerable<char> Transduce(IEnumerable<char> e)
            {
                bool fIsAlpha, fIsAlphaNum, fIs_;
                fIsAlpha = fIsAlphaNum = fIs_ = false;
                foreach (var x in Lookahead(e, ' '))
                {
                    // The flags describe the previous character. At the first character they are
                    // all false, and Lookahead supplies a space after the last character.
                    if (x.Key == '\'')
                    {
                        // No letter on either side, as in "x ' y" or a digit followed by a space,
                        // so the apostrophe stands alone.
                        if (!fIsAlpha && !char.IsLetter(x.Value))
                        {
                            yield return ' ';
                            yield return x.Key;
                            yield return ' ';
                        }
                        else if (!fIsAlphaNum && char.IsLetter(x.Value))
                        {
                            // Leading quote before a word, as in "'tis" after a space, is split
                            // from the word.
                            yield return ' ';
                            yield return x.Key;
                            yield return ' ';
                        }
                        else if (fIsAlpha && !char.IsLetter(x.Value))
                        {
                            // Trailing apostrophe after letters, as in "dogs' ", becomes its own
                            // token.
                            yield return ' ';
                            yield return x.Key;
                            yield return ' ';
                        }
                        else if (fIsAlpha && char.IsLetter(x.Value))
                        {
                            // Between letters, the apostrophe attaches to the following letters.
                            yield return ' ';
                            yield return x.Key;
                        }
                        else if (fIs_ && x.Value == 's')
                        {
                            // Reached only after a digit with a letter next. "1990's" gives "1990
                            // 's". Other letters after a digit leave the apostrophe unchanged.
                            yield return ' ';
                            yield return x.Key;
                        }
                        else
                        {
                            yield return x.Key;
                        }
                    }
                    else
                    {
                        yield return x.Key;
                    }

                    // Updated after emitting, so the next character sees this one as its
                    // predecessor.
                    fIsAlpha = char.IsLetter(x.Key);
                    fIs_ = char.IsNumber(x.Key);
                    fIsAlphaNum = fIsAlpha || fIs_;
                }
            }
        }

        /// <summary>
        /// Apostrophe rule for Italian and French. Between two letters the apostrophe stays with
        /// the preceding word, so "l'amico" gives "l' amico". In every other position it is padded
        /// on both sides.
        /// </summary>
        public class ContractionSplitterLeft : ICharTransducer
        {
            public IEnumerable<char> Transduce(IEnumerable<char> e)
            {
                bool fIsAlpha_past;
                fIsAlpha_past = false;
                foreach (var xi in Lookahead(e, ' '))
                {
                    if (xi.Key == '\'')
                    {
                        if (!fIsAlpha_past && !char.IsLetter(xi.Value))
                        {
                            yield return ' ';
                            yield return xi.Key;
                            yield return ' ';
                        }
                        else if (!fIsAlpha_past && char.IsLetter(xi.Value))
                        {
                            yield return ' ';
                            yield return xi.Key;
                            yield return ' ';
                        }
                        else if (fIsAlpha_past && !char.IsLetter(xi.Value))
                        {
                            yield return ' ';
                            yield return xi.Key;
                            yield return ' ';
                        }
                        else if (fIsAlpha_past && char.IsLetter(xi.Value))
                        {
                            // Keeps the elided article with its apostrophe and starts the next
                            // word as a new token.
                            yield return xi.Key;
                            yield return ' ';
                        }
                        else
                        {
                            yield return xi.Key;
                        }
                    }
                    else
                    {
                        yield return xi.Key;
                    }

                    fIsAlpha_past = char.IsLetter(xi.Key);
                }
            }
        }

        /// <summary>
        /// Splits a period off a word when a letter comes before it and a space after it. "end. "
        /// gives "end . ", but "3. " and "e.g" stay unchanged.
        /// </summary>
        public class PeriodNormalizer : ICharTransducer
        {
            public IEnumerable<char> Transduce(IEnumerable<char> e)
            {
                bool fIsAlphaPast; 
                fIsAlphaPast = false;
                foreach (var xi in Lookahead(e, ' '))
                {
                    // Lookahead's final space makes a period at the very end count as followed by
                    // a space.
                    if (xi.Key == '.' && fIsAlphaPast && xi.Value == ' ') 
                    {
                        yield return ' ';
                        yield return xi.Key;
                    }
                    else
                    {
                        yield return xi.Key;
                    }

                    fIsAlphaPast = char.IsLetter(xi.Key);
                }
            }
        }

        /// <summary>
        /// Replaces every occurrence of one character with another. Here it maps backquotes to
        /// apostrophes so the contraction rules see a single quote character.
        /// </summary>
        public class CharReplace : ICharTransducer
        {
            protected char c1, c2;

            public CharReplace(char cOld, char cNew) { c1 = cOld; c2 = cNew; }

            public IEnumerable<char> Transduce(IEnumerable<char> e)
            {
                foreach (var x in e)
                {
                    if (x == c1)
                        yield return c2;
                    else
                        yield return x;
                }
            }
        }

        /// <summary>
        /// Surrounds every character that is not a letter, digit, whitespace, period, apostrophe,
        /// backquote, comma or hyphen with spaces. "(a)" gives " ( a ) ". Characters left alone
        /// here are handled by later stages.
        /// </summary>
        public class SplitSpecials : ICharTransducer
        {
            public IEnumerable<char> Transduce(IEnumerable<char> e)
            {
                foreach (var x in e)
                {
                    if (char.IsLetterOrDigit(x) || char.IsWhiteSpace(x) || x == '.' || x == '\'' || x == '`' || x == ',' || x == '-')
                        yield return x;
                    else
                    {
                        yield return ' ';
                        yield return x;
                        yield return ' ';
                    }
                }
            }
        }

        public class DotNormalize : ICharTransducer
        {
            public IEnumerable<char> Transduce(IEnumerable<char> e)
            {
                foreach (var x in e)
                {
                    switch (x)
                    {
                        default:
                            yield return x;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Emits one space, the whole input, then one more space, even for empty input.
        /// </summary>
        public class PadEdgesTransducer : ICharTransducer
        {
            public IEnumerable<char> Transduce(IEnumerable<char> e)
            {
                yield return ' ';
                {
                    foreach (var x in e)
                        yield return x;
                }
                yield return ' ';
            }
        }

        /// <summary>
        /// Replaces each run of dots by length: one dot stays ".", two become " MULTIDOT " and
        /// three or more become " MULTIDOTDOT ". Later stages turn these back into ".." and "...",
        /// so "wait....." ends as "wait ...".
        /// </summary>
        public class CollapseMultidotTransudcer : ICharTransducer
        {
            public IEnumerable<char> Transduce(IEnumerable<char> e)
            {
                char[] rgcMultidotDot = " MULTIDOT ".ToCharArray();
                char[] rgcMultidotDotDot = " MULTIDOTDOT ".ToCharArray();
                int iSeen = 0;

                foreach (char x in e)
                {
                    if (x == '.')
                    {
                        iSeen++;
                        continue;
                    }

                    // A non-dot character ends the pending run, which is emitted before the
                    // character itself.
                    if (iSeen > 0)
                    {
                        if (iSeen > 2)
                        {
                            for (int i = 0; i < rgcMultidotDotDot.Length; ++i)
                                yield return rgcMultidotDotDot[i];
                        }
                        else if (iSeen == 2)
                        {
                            for (int i = 0; i < rgcMultidotDot.Length; ++i)
                                yield return rgcMultidotDot[i];
                        }
                        else
                            yield return '.';

                        iSeen = 0;
                    }

                    yield return x;
                }

                // Flushes a run of dots that reaches the end of the input.
                if (iSeen > 0)
                {
                    if (iSeen > 2)
                    {
                        for (int i = 0; i < rgcMultidotDotDot.Length; ++i)
                            yield return rgcMultidotDotDot[i];
                    }
                    else if (iSeen == 2)
                    {
                        for (int i = 0; i < rgcMultidotDot.Length; ++i)
                            yield return rgcMultidotDot[i];
                    }
                    else
                        yield return '.';
                }
            }
        }

        /// <summary>
        /// Collapses runs of the space character to one space. Other whitespace characters are not
        /// treated as spaces.
        /// </summary>
        public class NormalizeSpaceTransducer : ICharTransducer
        {
            public IEnumerable<char> Transduce(IEnumerable<char> e)
            {
                bool fIsSpace;
                bool fIsSpacePast = false;

                foreach (var x in e)
                {
                    fIsSpace = x == ' ';

                    if (fIsSpacePast && fIsSpace)
                        continue;

                    fIsSpacePast = fIsSpace;
                    yield return x; 
                }
            }
        }

        /// <summary>
        /// Replaces occurrences of any registered source string with its replacement while
        /// streaming. A trie matches the sources, and a backoff table says how many buffered
        /// characters to release when a partial match fails.
        /// </summary>
        public class StringTransformTransducer : ICharTransducer
        {
            protected List<Pair<string, string>> m_lpssPairs = new List<Pair<string, string>>();
            protected bool m_fCompiled = false;
            /// <summary>
            /// Indexed by trie state. For a proper prefix of a source string it holds the state to
            /// resume from and the number of leading buffered characters to emit.
            /// </summary>
            protected Pair<int, int>[] m_rgpiBackoff;
            [System.CLSCompliant(false)]
            protected HashTrie m_ht;
            /// <summary>
            /// Indexed by trie state; it is non-null only where a complete source string ends and
            /// holds its replacement.
            /// </summary>
            protected char[][] m_rgrgc;
            /// <summary>
            /// Length of the longest source string, which bounds the buffer of a partial match.
            /// </summary>
            protected int m_iMaxLen;

            public StringTransformTransducer() { }

            public StringTransformTransducer(string old, string repl)
            {
                AddStringPair(old, repl);
            }

            public StringTransformTransducer(params KeyValuePair<string,string>[] replacements)
            {
                foreach (var kvp in replacements)
                {
                    AddStringPair(kvp.Key, kvp.Value);
                }
            }

            public void AddStringPair(string sOld, string sNew)
            {
                m_fCompiled = false;
                m_lpssPairs.Add(new Pair<string, string>(sOld, sNew));
            }

            /// <summary>
            /// Rebuilds the trie on every call. The first source string reached is replaced at
            /// once, so when one source is a prefix of another the shorter one wins.
            /// </summary>
            public IEnumerable<char> Transduce(IEnumerable<char> e)
            {
                Compile();

                // Buffers the characters of the current partial match so they can be emitted
                // unchanged if the match fails.
                char[] rgc = new char[m_iMaxLen];
                int c = 0;
                int r0 = m_ht.Root;
                int nil = m_ht.Nil;
                int state = m_ht.Root;
                int next;

                foreach (char x in e)
                {
                    next = m_ht.Walk(state, x);
                    // When the current character cannot extend the match, buffered characters are
                    // released a few at a time until a shorter suffix of the buffer can be
                    // extended by it, or the buffer is empty.
                    if (next == nil)
                    {
                        while (next == nil && c > 0)
                        {
                            // Example with the single source "MULTIDOT" and buffered "MU" followed
                            // by 'X': "U" is not a trie path, so backoff is (root, 2). "MU" is
                            // emitted, matching restarts at root, and 'X' is then emitted on its
                            // own.
                            Pair<int, int> pi = m_rgpiBackoff[state];
                            for (int i = 0; i < pi.Second; ++i)
                                yield return rgc[i];
                            Array.Copy(rgc, pi.Second, rgc, 0, c - pi.Second);
                            c = c - pi.Second;
                            state = pi.First;

                            next = m_ht.Walk(state, x);
                        }

                        // No match can start with this character, so it passes through unchanged.
                        if (next == nil)
                        {
                            yield return x;
                            continue;
                        }
                    }

                    state = next;
                    // A complete source string has been read: its replacement is emitted in place
                    // of the buffered characters, which are discarded.
                    if (m_rgrgc[state] != null)
                    {
                        for (int i = 0; i < m_rgrgc[state].Length; ++i)
                        {
                            yield return m_rgrgc[state][i];
                        }
                        state = r0;
                        c = 0;
                        continue;
                    }
                    rgc[c++] = x;
                }

                // Characters of a partial match still open at the end of input are emitted
                // unchanged.
                for (int i = 0; i < c; ++i)
                {
                    yield return rgc[i];
                }

                yield break;
            }

            /// <summary>
            /// Computes the maximum source length, inserts every source string into a new trie,
            /// records each replacement at its end state, then fills the backoff table.
            /// </summary>
            private void Compile()
            {
                m_iMaxLen = 0;

                List<char[]> l = new List<char[]>();
                m_ht = new HashTrie();

                int len;
                foreach (Pair<string, string> pss in m_lpssPairs)
                {
                    len = pss.First.Length;
                    if (len > m_iMaxLen)
                        m_iMaxLen = len;

                    // Walking from the root with HashTrie.Add yields the state for the whole
                    // source string. That state is where its replacement is stored.
                    int state = m_ht.Root;
                    foreach (char c in pss.First)
                    {
                        state = m_ht.Add(state, c);
                    }
                    // The list is grown with nulls up to the end state, so states without a
                    // replacement read as null.
                    while (l.Count <= state)
                        l.Add(null);
                    l[state] = pss.Second.ToCharArray();
                }

                // Sized by the trie's Max so any state can index it.
                m_rgpiBackoff = new Pair<int, int>[m_ht.Max];
                foreach (Pair<string, string> pss in m_lpssPairs)
                {
                    char[] rgcOld = pss.First.ToCharArray();
                    // Covers each proper prefix of length i; full-length matches never back off
                    // because they are replaced.
                    for (int i = 1; i < rgcOld.Length; ++i)
                    {
                        int state = m_ht.Root;
                        for (int j = 0; j < i; ++j)
                            state = m_ht.Walk(state, rgcOld[j]);

                        int k;
                        int parent = 0;
                        // Finds the smallest k such that the prefix with its first k characters
                        // removed is still a trie path. The loop stops by k equal to i, where the
                        // empty remainder is the root.
                        for (k = 1; ; k++)
                        {
                            parent = m_ht.Root;
                            for (int j = k; j < i && parent != m_ht.Nil; ++j)
                                parent = m_ht.Walk(parent, rgcOld[j]);

                            if (parent != m_ht.Nil)
                                break;
                        }

                        // Stores that path's state and k, so Transduce emits k buffered characters
                        // and keeps matching from the remaining suffix.
                        m_rgpiBackoff[state] = new Pair<int, int>(parent, k);
                    }
                }

                m_rgrgc = l.ToArray();
            }
        }

        /// <summary>
        /// Pairs each character with the one after it; the last character is paired with the final
        /// argument. "ab" gives ('a','b') and ('b', final), and empty input gives nothing.
        /// </summary>
        public static IEnumerable<KeyValuePair<char, char>> Lookahead(IEnumerable<char> e, char final)
        {
            bool fFirst = true;
            char cPrev = ' ', cCurr;

            foreach (var x in e)
            {
                cCurr = x;
                if (fFirst)
                {
                    cPrev = cCurr;
                    fFirst = false;
                    continue;
                }
                else
                {
                    yield return new KeyValuePair<char, char>(cPrev, cCurr);
                }
                cPrev = cCurr;
            }

            // fFirst is still true only for empty input, so the last pending character is flushed
            // only when one was read.
            if (!fFirst)
                yield return new KeyValuePair<char, char>(cPrev, final);
        }
	}
}
