/*
 * Finds where one sentence ends in a character buffer and reports its span and text statistics.
 * FindEndOfSentence lexes from the buffer's start offset and runs a state machine whose top-level
 * states (PreBullet, Body, EndPunct, Post, PostGroup, FullStop) are methods. Each of these reads
 * tokens through NextToken and returns the next top-level state; the loop stops at Done. NextToken
 * keeps a three-token window and running counts of words, word characters, non-space characters
 * and clauses after semicolons. LastToken removes the last token read, which belongs to the next
 * sentence, and fills the return buffer. Bracket and quote trackers, reset at the start of every
 * call, hold open-group and open-quote state, and French, German and Spanish flags switch several
 * rules. All of this state lives in instance fields, so an instance can handle only one call at a
 * time.
 */
using System;

namespace Common.Text.SentSep {
    public class SentenceFinder {
        /// <summary>
        /// Language name as given; it is also passed to the Lexer, which supplies the per-language
        /// word lists used below.
        /// </summary>
        readonly string _language;
        /// <summary>
        /// Set once in the constructor by comparing the lower-cased language name with "french".
        /// The German and Spanish flags below are set the same way, so a name such as "French" also
        /// matches.
        /// </summary>
        readonly bool _isFrench;
        readonly bool _isGerman;
        readonly bool _isSpanish;
        /// <summary>
        /// Produces tokens from the text after pSIB.cchStart. It also keeps the single bookmark
        /// that SetBookmark and GotoBookmark use.
        /// </summary>
        Lexer lexer;
        /// <summary>
        /// Sliding window of the current token and the two before it. NextToken shifts the window,
        /// and the rules look back through it; for example, prevPrevToken is usually the word
        /// before a gap.
        /// </summary>
        Token token;
        Token prevToken;
        Token prevPrevToken;
        /// <summary>
        /// Cached types of token and prevToken, refreshed on every NextToken.
        /// </summary>
        Token.TokenType tokenType;
        Token.TokenType prevTokenType;
        /// <summary>
        /// Tracks open brackets; TopPosition is the position of the innermost group that is still
        /// open.
        /// </summary>
        GroupTracker groupTracker;
        QuoteTracker quoteTracker;
        /// <summary>
        /// Count of word-like tokens (Word, NumPeriod, Abbreviation, BibleAbbreviation, Title) read
        /// so far, including the token that LastToken later subtracts.
        /// </summary>
        int cWords;
        /// <summary>
        /// Summed length of the word-like tokens counted in cWords.
        /// </summary>
        int cWordChars;
        /// <summary>
        /// Summed length of every token except Gap, Ignore and EndOfParagraph.
        /// </summary>
        int cNonSpaceChars;
        /// <summary>
        /// Counts the semicolons that are followed by a word-like token before any end punctuation
        /// or smiley. Several semicolons before the same word count once.
        /// </summary>
        int cSemicolonFlesch;
        /// <summary>
        /// Pending-semicolon flag for cSemicolonFlesch. A ';' sets it, and the next word-like
        /// token, EndPunctuation or Smiley clears it.
        /// </summary>
        bool fSemicolon;
        /// <summary>
        /// Input buffer of the current call. rgchBuff holds the text, cchStart is where this
        /// sentence begins and cchBuff is the end of valid text.
        /// </summary>
        SentenceInputBuffer pSIB;
        /// <summary>
        /// Records that a closing bracket already ended the bracketed part. It decides between
        /// PostGroup and Done after end punctuation.
        /// </summary>
        bool fFoundClosingGroup;
        /// <summary>
        /// Becomes fIsSentence in the result. A word-like token in Body clears it again, so
        /// punctuation followed by more words does not count.
        /// </summary>
        bool fHitEndPunctuation;
        /// <summary>
        /// Returned by FindEndOfSentence. It is set when the scan stops at an end of paragraph or
        /// end of stream, and also in some of the Post and FullStop exits.
        /// </summary>
        bool fHitEndOfParagraph;
        /// <summary>
        /// Set by Body on a colon that is not next to a number, and cleared on any bracket. While
        /// it is set, PreBullet accepts only short numbers and one-letter words as list markers.
        /// </summary>
        bool fFoundColon;
        /// <summary>
        /// Start of the gap after the last list marker PreBullet accepted, relative to cchStart, or
        /// 0 if none. Body ignores groups opened before this point when it looks for a sentence
        /// wrapped in brackets.
        /// </summary>
        int ichBulletMac;


        /// <summary>
        /// A null language throws NullReferenceException at ToLowerInvariant. The token window
        /// starts as empty tokens of type Null.
        /// </summary>
        public SentenceFinder(string language)
        {
            _language = language;
            _isFrench = String.CompareOrdinal(_language.ToLowerInvariant(), "french") == 0;
            _isGerman = String.CompareOrdinal(_language.ToLowerInvariant(), "german") == 0;
            _isSpanish = String.CompareOrdinal(_language.ToLowerInvariant(), "spanish") == 0;

            lexer = new Lexer(language);
            token = new Token();
            prevToken = new Token();
            prevPrevToken = new Token();
            tokenType = Token.TokenType.Null;
            prevTokenType = Token.TokenType.Null;
            groupTracker = new GroupTracker();
            quoteTracker = new QuoteTracker();
        }

        /// <summary>
        /// Finds the next sentence starting at pSIB.cchStart and writes the result to pSRB. It
        /// returns true when the sentence ended at an end of paragraph or end of stream. The caller
        /// moves on to the next sentence by advancing cchStart by the cchProc it gets back.
        /// </summary>
        public bool FindEndOfSentence(SentenceInputBuffer pSIB, SentenceReturnBuffer pSRB)
        {
            // Every sentence starts in PreBullet, so a list marker such as "1. " or "(a) " at its
            // start is skipped before Body sees the words.
            State state = State.PreBullet;

            FirstToken(pSIB);

            // Each state method returns a negative State value. Every path leads to Done in the
            // end, because each loop iteration either reads a token or moves to a state that does.
            while (state != State.Done)
            {
                switch (state)
                {
                    case State.PreBullet: state = (State)PreBullet(); break;
                    case State.Body: state = (State)Body(); break;
                    case State.EndPunct: state = (State)EndPunct(); break;
                    case State.Post: state = (State)Post(); break;
                    case State.PostGroup: state = (State)PostGroup(); break;
                    case State.FullStop: state = (State)FullStop(); break;
                }
            }
            // The scan always stops with one token read past the sentence. LastToken works out the
            // span from that token's start and removes its counts.
            LastToken(pSRB);
            return fHitEndOfParagraph;
        }

        /// <summary>
        /// Points the lexer at the text from cchStart, so all token.Start values below are offsets
        /// relative to cchStart. It clears every per-sentence counter and flag, then reads the
        /// first token.
        /// </summary>
        void FirstToken(SentenceInputBuffer pInSIB)
        {
            pSIB = pInSIB;
            // The length passed is cchBuff - cchStart, so the lexer stops at the end of valid text
            // rather than at the end of the string.
            lexer.SetStream(pSIB.rgchBuff.Substring(pSIB.cchStart), pSIB.cchBuff - pSIB.cchStart);
            groupTracker.Reset();
            quoteTracker.Reset();
            cWords = 0;
            cWordChars = 0;
            cNonSpaceChars = 0;
            cSemicolonFlesch = 0;
            fSemicolon = false;
            fHitEndPunctuation = false;
            fHitEndOfParagraph = false;
            fFoundClosingGroup = false;
            fFoundColon = false;
            ichBulletMac = 0;
            // The token is cleared before the first shift, so prevToken and prevPrevToken start
            // out cleared. Body's checks for a Null-typed prevToken or prevPrevToken use this to
            // detect the start of the sentence.
            token.Clear();
            NextToken();
        }

        /// <summary>
        /// Shifts the three-token window, reads the next token and adds it to the counters. Every
        /// token is counted as soon as it is read, even when it turns out to start the next
        /// sentence; LastToken takes that one back out.
        /// </summary>
        void NextToken()
        {
            prevPrevToken = prevToken;
            prevToken = token;
            prevTokenType = prevToken.GetTokenType();
            lexer.Advance();
            lexer.GetToken(ref token);
            tokenType = token.GetTokenType();

            // The counts below use token lengths. For example, reading "Hello" adds 5 to
            // cWordChars and cNonSpaceChars and 1 to cWords.
            int cch = token.Length;

            switch (tokenType)
            {
                case Token.TokenType.Word:
                case Token.TokenType.NumPeriod:
                case Token.TokenType.Abbreviation:
                case Token.TokenType.BibleAbbreviation:
                case Token.TokenType.Title:
                    cWordChars += cch;
                    cWords++;
                    // Example: in "a; b; c" the word "b" and the word "c" each follow a pending
                    // semicolon, so cSemicolonFlesch ends at 2.
                    if (fSemicolon)
                    {
                        cSemicolonFlesch++;
                        fSemicolon = false;
                    }
                    break;

                case Token.TokenType.MiscPunctuation:
                    if (token.FirstChar == ';') fSemicolon = true;
                    break;

                // End punctuation cancels a pending semicolon, so "a;. b" adds nothing to
                // cSemicolonFlesch.
                case Token.TokenType.EndPunctuation:
                case Token.TokenType.Smiley:
                    fSemicolon = false;
                    break;
            }

            // Whitespace, ignorable characters and paragraph marks are left out of the non-space
            // count. Every other token type, punctuation included, adds its length.
            if ((tokenType != Token.TokenType.Gap) && (tokenType != Token.TokenType.Ignore) && (tokenType != Token.TokenType.EndOfParagraph))
            {
                cNonSpaceChars += cch;
            }
        }

        /// <summary>
        /// Turns the final scan position into the result. cchProc is how far the next call should
        /// advance; cchSent is that length minus trailing spaces and paragraph marks. The counters
        /// lose the token that was read past the end.
        /// </summary>
        void LastToken(SentenceReturnBuffer pSRB)
        {
            // When the scan stopped on a paragraph mark, one more token is read. This makes the
            // mark part of the processed span, so the next sentence starts after it.
            if (tokenType == Token.TokenType.EndOfParagraph)
            {
                NextToken();
            }

            // Start of the first unconsumed token, relative to cchStart, which equals the number
            // of characters processed.
            int cch = token.Start;
            int cchTemp;
            int ich;
            string text;

            // Walks backwards from the end of the processed span over spaces and paragraph-mark
            // characters. Example: for "Hi.  Next" the token "Next" starts at 5; two spaces are
            // trimmed, so cchTemp ends at 3 while cch stays 5.
            for (cchTemp = cch, ich = pSIB.cchStart + cchTemp - 1, text = pSIB.rgchBuff; cchTemp > 0 && (text[ich] == ' ' || StringUtils.IsEop(text[ich])); cchTemp--, ich--) ;

            // If nothing was consumed, an empty non-sentence is reported with all counts zero.
            if (cch == 0)
            {
                pSRB.iStart = (int)pSIB.cchStart;
                pSRB.cchSent = (short)0;
                pSRB.cchProc = (short)0;
                pSRB.cNonSpaceChars = (short)0;
                pSRB.cWords = (short)0;
                pSRB.cWordChars = (short)0;
                pSRB.cSemicolonFlesch = (short)0;
                pSRB.fIsSentence = false;
                return;
            }

            // The unconsumed token was counted in NextToken but lies outside the span, so its
            // contribution is taken back out, following the same type rules NextToken used to add
            // it.
            int cchToken = token.Length;

            switch (tokenType)
            {
                case Token.TokenType.Word:
                case Token.TokenType.NumPeriod:
                case Token.TokenType.Abbreviation:
                case Token.TokenType.BibleAbbreviation:
                case Token.TokenType.Title:
                    cWordChars -= cchToken;
                    cWords--;
                    cNonSpaceChars -= cchToken;
                    break;
                case Token.TokenType.Gap:
                case Token.TokenType.Ignore:
                case Token.TokenType.EndOfParagraph:
                    break;
                default:
                    cNonSpaceChars -= cchToken;
                    break;
            }

            // iStart is absolute in rgchBuff; cchSent and cchProc are lengths from it.
            pSRB.iStart = (int)pSIB.cchStart;
            pSRB.cchSent = cchTemp;
            pSRB.cchProc = cch;
            pSRB.cNonSpaceChars = cNonSpaceChars;
            pSRB.cWords = cWords;
            pSRB.cWordChars = cWordChars;
            pSRB.cSemicolonFlesch = cSemicolonFlesch;
            // The span counts as a real sentence only if end punctuation, or a rule that stands in
            // for it, was seen and not cancelled by later words.
            pSRB.fIsSentence = fHitEndPunctuation;

            // Counts the whitespace characters just before the start of the next sentence, walking
            // backwards from the absolute position cchStart + cch. Example: "Hi.  Next" gives
            // cSpaces 2.
            text = pSIB.rgchBuff;
            int ichSpace = pSIB.cchStart;
            int cSpaces = 0;

            ichSpace += cch;

            while (ichSpace-- > 0 && char.IsWhiteSpace(text[ichSpace]))
            {
                cSpaces++;
            }

            if (ichSpace >= 0 && text[ichSpace] == '\t')
            {
                pSRB.ctcActualLengthSpacesBetweenSentences = -1;
            }
            else
            {
                pSRB.ctcActualLengthSpacesBetweenSentences = cSpaces;
            }
        }

        /// <summary>
        /// Skips a list marker at the start of a sentence and leaves the tokens after it for Body.
        /// It accepts optional quotes and opening brackets, then a number with a period or a short
        /// word, then periods or closing brackets, and finally a gap, as in "1. ", "a) " or "(iv)
        /// ". It returns Body, or FullStop if a FullStop token is met. Body also comes back here
        /// after a colon, so markers inside a list such as "Items: a) x; b) y" are handled too.
        /// </summary>
        int PreBullet()
        {
            // Snapshot taken before a candidate word, so the word can be read again by Body if it
            // turns out not to be a marker.
            Bookmark bm = new Bookmark();
            int state = 0;

            // Sub-states are 0 and up. Leaving the loop needs a negative State value, which here
            // is always Body (-2).
            while (state >= 0)
            {
                if (tokenType == Token.TokenType.FullStop)
                {
                    return (int)State.FullStop;
                }

                switch (state)
                {
                    // Start: leading gaps and opening quotes are consumed. The quotes are
                    // registered as opening quotes so that Post can later match them.
                    case 0:
                        switch (tokenType)
                        {
                            case Token.TokenType.Gap:
                            case Token.TokenType.Ignore:
                                NextToken();
                                break;

                            // An opening bracket moves to sub-state 10, where further brackets are
                            // consumed, as in "((a) ".
                            case Token.TokenType.GroupBegin:
                                _FoundGroup(groupTracker, token, prevToken);
                                state = 10;
                                NextToken();
                                break;

                            case Token.TokenType.Quote:
                                quoteTracker.FoundQuote(token, true, false, false);
                                NextToken();
                                break;

                            default:
                                state = 50;
                                break;
                        }
                        break;

                    case 10:
                        switch (tokenType)
                        {
                            case Token.TokenType.Gap:
                            case Token.TokenType.Ignore:
                                NextToken();
                                break;

                            case Token.TokenType.GroupBegin:
                            case Token.TokenType.GroupEnd:
                                _FoundGroup(groupTracker, token, prevToken);
                                NextToken();
                                break;

                            default:
                                state = 50;
                                break;
                        }
                        break;

                    // Expects the marker itself. A number with a period moves on to look for the
                    // closing bracket or period and the gap; a word is checked below; anything
                    // else ends the search without using a marker.
                    case 50:
                        switch (tokenType)
                        {
                            case Token.TokenType.Gap:
                            case Token.TokenType.Ignore:
                                NextToken();
                                break;

                            // After a colon, a number token longer than two characters is not
                            // accepted as a list marker. Example: "Note: 2015." is left to Body.
                            case Token.TokenType.NumPeriod:
                                if (fFoundColon && token.Length > 2)
                                    state = -2;
                                else
                                {
                                    state = 70;
                                    NextToken();
                                }
                                break;

                            // Words that could stand as a one-word sentence are not markers; see
                            // _IsValidOneWordSentence. After a colon only one-letter words are
                            // tried, so "See: a) x" works but "See: ab) x" does not.
                            case Token.TokenType.Word:
                                if (!_IsValidOneWordSentence(token))
                                {
                                    if (!fFoundColon || (token.Length == 1))
                                    {
                                        // The bookmark is taken while the word is still the
                                        // current token, so GotoBookmark restores the scan to this
                                        // word.
                                        SetBookmark(bm);
                                        state = 60;
                                        NextToken();
                                        break;
                                    }
                                }
                                state = -2;
                                break;

                            default:
                                state = -2;
                                break;
                        }
                        break;

                    // After a candidate word: a gap may still be followed by a closing bracket
                    // (sub-state 90). A closing bracket or a period makes the marker likely
                    // (sub-state 70). Anything else abandons the marker.
                    case 60:
                        switch (tokenType)
                        {
                            case Token.TokenType.Gap:
                            case Token.TokenType.Ignore:
                                state = 90;
                                NextToken();
                                break;

                            case Token.TokenType.GroupEnd:
                                _FoundGroup(groupTracker, token, prevToken);
                                state = 70;
                                NextToken();
                                break;

                            case Token.TokenType.EndPunctuation:
                                if (token.FirstChar == '.')
                                {
                                    state = 70;
                                    NextToken();
                                }
                                else
                                {
                                    state = 80;
                                }
                                break;

                            default:
                                state = 80;
                                break;
                        }
                        break;

                    // After the marker: more closing brackets and periods are consumed. A gap
                    // confirms the marker, and any other token abandons it.
                    case 70:
                        switch (tokenType)
                        {
                            case Token.TokenType.GroupEnd:
                                _FoundGroup(groupTracker, token, prevToken);
                                NextToken();
                                break;

                            case Token.TokenType.EndPunctuation:
                                if (token.FirstChar == '.')
                                {
                                    NextToken();
                                }
                                else
                                {
                                    state = 80;
                                }
                                break;

                            case Token.TokenType.Gap:
                            case Token.TokenType.Ignore:
                                // Start of the gap after the marker, relative to cchStart. Body
                                // uses it so that brackets belonging to the marker do not count as
                                // wrapping the sentence.
                                ichBulletMac = token.Start;
                                state = -2;
                                NextToken();
                                break;

                            default:
                                state = 80;
                                break;
                        }
                        break;

                    // Marker rejected. For a word, the bookmark rewinds the counters, trackers and
                    // lexer. For the number path no bookmark was set, so the tokens already read
                    // stay consumed.
                    case 80:
                        if (bm.Set)
                            GotoBookmark(bm);
                        state = -2;
                        break;

                    // Handles a word and gap before the bracket, as in "a )". Only a closing
                    // bracket keeps the marker.
                    case 90:
                        switch (tokenType)
                        {
                            case Token.TokenType.GroupEnd:
                                _FoundGroup(groupTracker, token, prevToken);
                                state = 70;
                                NextToken();
                                break;

                            default:
                                state = 80;
                                break;
                        }
                        break;
                }
            }
            return state;
        }

        /// <summary>
        /// Scans the body of the sentence until the end is found or a rule hands off to another
        /// state. Sub-state 0 dispatches on the current token. The others look one token ahead
        /// after a single letter (10), an odd-length word (15), a colon (20), an abbreviation (30,
        /// 40), an ellipsis or smiley (80, 60) or a gap (90). Sub-state 5 classifies a quote. Most
        /// look-ahead states return to 0 without consuming, so the token is handled again by the
        /// dispatcher.
        /// </summary>
        int Body()
        {
            // Position just after the most recent opening quote. It lets sub-state 5 treat a quote
            // that directly follows another opening quote as opening too.
            int ichBegin = 0;
            int state = 0;

            while (state >= 0)
            {
                // A FullStop token overrides every sub-state and is handled by FullStop.
                if (tokenType == Token.TokenType.FullStop)
                {
                    return (int)State.FullStop;
                }

                switch (state)
                {
                    case 0:
                        switch (tokenType)
                        {
                            // The end of a paragraph or stream ends the sentence here.
                            // fHitEndPunctuation stays whatever it was, so text without final
                            // punctuation is reported as not a sentence.
                            case Token.TokenType.EndOfParagraph:
                            case Token.TokenType.EndOfStream:
                                fHitEndOfParagraph = true;
                                state = (int)State.Done;
                                break;

                            // A gap is consumed and sub-state 90 consumes a following ellipsis, so
                            // " ..." does not take the ellipsis path in sub-state 80.
                            case Token.TokenType.Gap:
                            case Token.TokenType.Ignore:
                                state = 90;
                                NextToken();
                                break;

                            case Token.TokenType.Word:
                            case Token.TokenType.NumPeriod:
                            case Token.TokenType.Abbreviation:
                            case Token.TokenType.BibleAbbreviation:
                            case Token.TokenType.Title:
                                // A word after end punctuation or a closing bracket means the
                                // sentence goes on, so both flags are cleared.
                                fHitEndPunctuation = false;
                                fFoundClosingGroup = false;
                                if (quoteTracker.CheckForClosingSingleQuote(token))
                                {
                                    _CheckForUnmatchedClosingQuotes(quoteTracker, token, prevToken);
                                }
                                switch (tokenType)
                                {
                                    case Token.TokenType.Word:
                                        // One-letter words go to sub-state 10 to check for an
                                        // initial such as "J."; other odd-length words go to 15 to
                                        // check for names such as "J.R" followed by a period.
                                        // Even-length words stay in sub-state 0.
                                        if (token.Length == 1)
                                            state = 10;
                                        else if ((token.Length & 1) == 1) // if odd number of characters
                                            state = 15;
                                        NextToken();
                                        break;

                                    case Token.TokenType.Abbreviation:
                                        // "PS." or "P.S." as the very first token is consumed like
                                        // an ordinary word, so it never ends the sentence by
                                        // itself. Elsewhere it goes to sub-state 30 like any
                                        // abbreviation.
                                        if (token.CaseInsensitiveCompare("PS.") || token.CaseInsensitiveCompare("P.S."))
                                        {
                                            if (prevToken.GetTokenType() == Token.TokenType.Null)
                                            {
                                                NextToken();
                                                break;
                                            }
                                        }
                                        state = 30;
                                        NextToken();
                                        break;

                                    case Token.TokenType.BibleAbbreviation:
                                        state = 30;
                                        NextToken();
                                        break;

                                    case Token.TokenType.NumPeriod:
                                        // German numbers with a period are usually ordinals or
                                        // dates, as in "3. Mai", so they go to sub-state 30. Right
                                        // after "in" or "Jahr" with one token between them, as in
                                        // "im Jahr 1990.", the number ends the sentence. Other
                                        // languages always treat the period as end punctuation.
                                        if (_isGerman)
                                        {
                                            if (prevPrevToken.CaseInsensitiveCompare("in") || prevPrevToken.CaseInsensitiveCompare("jahr"))
                                            {
                                                state = (int)State.EndPunct;
                                            }
                                            else
                                            {
                                                //German scanning for dates, etc.
                                                state = 30;
                                            }
                                        }
                                        else
                                        {
                                            state = (int)State.EndPunct;
                                        }
                                        NextToken();
                                        break;

                                    case Token.TokenType.Title:
                                        // "Dr." or "St." after a capitalized word, as in "Main
                                        // St.", is retyped as an Abbreviation. Sub-state 30
                                        // applies its Title rule only when prevTokenType is Title.
                                        if (token.CaseInsensitiveCompare("Dr.") || token.CaseInsensitiveCompare("St."))
                                        {
                                            if (prevPrevToken.GetTokenType() != Token.TokenType.Null && char.IsUpper(prevPrevToken.FirstChar))
                                            {
                                                token.Type = Token.TokenType.Abbreviation;
                                            }
                                        }
                                        state = 30;
                                        NextToken();
                                        break;

                                    default:
                                        NextToken();
                                        break;
                                }
                                break;

                            // End punctuation normally hands over to EndPunct.
                            case Token.TokenType.EndPunctuation:
                                fHitEndPunctuation = true;
                                if (_isGerman)
                                {
                                    // In German a period after a Roman numeral or after a word
                                    // ending in "str" (for example "Hauptstr.", where Substring
                                    // keeps the last three characters) is treated like an
                                    // abbreviation. The same applies to a Spanish ordinal such as
                                    // "1o." or "3er.".
                                    if (_IsRomanNumeral(prevToken) || (prevToken.Length > 3 && string.Compare("str", prevToken.Text.Substring(prevToken.Length - 3)) == 0))
                                        state = 30;
                                    else
                                        state = (int)State.EndPunct;
                                }
                                else if (_isSpanish)
                                {
                                    if (_IsSpanishOrdinal(prevToken))
                                    {
                                        state = 30;
                                    }
                                    else
                                    {
                                        state = (int)State.EndPunct;
                                    }
                                }
                                else
                                    state = (int)State.EndPunct;
                                NextToken();
                                break;

                            // Ellipses and smileys may end the sentence; sub-state 80 decides
                            // after seeing what follows.
                            case Token.TokenType.Ellipsis:
                            case Token.TokenType.SpacedEllipsis:
                            case Token.TokenType.Smiley:
                                state = 80;
                                NextToken();
                                break;

                            // Checked before _FoundGroup so that TopPosition is still the group
                            // this bracket closes. If only whitespace lies between the sentence
                            // start and the group's opening (less the ichBulletMac offset), the
                            // bracket wraps the whole sentence so far and PostGroup decides
                            // whether a new sentence starts after it.
                            case Token.TokenType.GroupEnd:
                                if ((groupTracker.HasUnmatchedOpeningGroups) && (groupTracker.TopPosition >= ichBulletMac))
                                {
                                    state = (int)State.PostGroup;
                                    fFoundClosingGroup = true;
                                    for (int ich = pSIB.cchStart, cch = groupTracker.TopPosition; cch-- > ichBulletMac; )
                                    {
                                        if (!char.IsWhiteSpace(pSIB.rgchBuff[ich++]))
                                        {
                                            fFoundClosingGroup = false;
                                            state = 0;
                                            break;
                                        }
                                    }
                                }
                                // Every bracket is registered whatever the decision above, and
                                // fFoundColon is cleared, so a colon inside brackets does not
                                // affect list detection after them.
                                _FoundGroup(groupTracker, token, prevToken);
                                fFoundColon = false;
                                NextToken();
                                break;

                            case Token.TokenType.GroupBegin:
                                _FoundGroup(groupTracker, token, prevToken);
                                fFoundColon = false;
                                NextToken();
                                break;

                            // The quote is consumed first, so in sub-state 5 it is prevToken and
                            // the token after it is token.
                            case Token.TokenType.Quote:
                                state = 5;
                                NextToken();
                                break;

                            // The first colon that is not between numbers (so not "10:30") sets
                            // fFoundColon and goes to sub-state 20. Once that flag is set, any
                            // later punctuation of this type that is not a numeric colon, such as
                            // ';' or ',', also goes to sub-state 20, so every list item can start
                            // with a marker.
                            case Token.TokenType.MiscPunctuation:
                                if (!fFoundColon)
                                {
                                    if (token.FirstChar == ':' && !prevToken.IsNumeric() && !prevPrevToken.IsNumeric())
                                    {
                                        fFoundColon = true;
                                        state = 20;
                                    }
                                }
                                else
                                {
                                    if (token.FirstChar != ':' || (!prevToken.IsNumeric() && !prevPrevToken.IsNumeric()))
                                    {
                                        state = 20;
                                    }
                                }
                                NextToken();
                                break;

                            default:
                                NextToken();
                                break;
                        }
                        break;

                    // Classifies the quote now in prevToken. After a gap, at the sentence start or
                    // after an opening bracket it is an opening quote. Otherwise it is marked as
                    // joined to a preceding opening quote, or as a single quote followed by a
                    // letter or digit, before it is handed to the tracker.
                    case 5:
                        bool fSingleQuote = false;
                        Token.TokenType prevPrevTokenType = prevPrevToken.GetTokenType();
                        bool fTokenIsNumbericFlag = token.IsNumeric();

                        // ichBegin becomes the start of the token after this opening quote. A
                        // quote found exactly there is treated as joined to it, as in a double
                        // quote followed at once by a single quote.
                        if (prevPrevTokenType == Token.TokenType.Gap || prevPrevTokenType == Token.TokenType.Null || prevPrevTokenType == Token.TokenType.GroupBegin)
                        {
                            quoteTracker.FoundQuote(prevToken, true, false, fTokenIsNumbericFlag);
                            ichBegin = token.Start;
                        }
                        else
                        {
                            bool fTokensTogetherFlag = (prevToken.Start == ichBegin);

                            // Forced to handle case when there is not a preceding gap by the fact that
                            // opening single quotes which are embedded within double quotes don't have one.

                            if (fTokensTogetherFlag)
                                ichBegin = token.Start;
                            else if (prevToken.Length > 0 && StringUtils.IsSingleQuote(prevToken.FirstChar)
                                                          && token.Length > 0 && char.IsLetterOrDigit(token.FirstChar)
                                                          && !StringUtils.IsIgnoreOrIgnoreNonBreaking(token.FirstChar))
                                fSingleQuote = true;

                            quoteTracker.FoundQuote(prevToken, fTokensTogetherFlag, fSingleQuote, fTokenIsNumbericFlag);
                        }
                        // After each quote, any quote kind left with an unmatched closing quote is
                        // reset, so a stray closing quote does not block later decisions.
                        _CheckForUnmatchedClosingQuotes(quoteTracker, prevToken, prevPrevToken);
                        state = 0;
                        break;

                    // A single letter followed by '.' is taken to be an initial, as in "J. Smith",
                    // and sub-state 30 decides whether the sentence ends there.
                    case 10:
                        if (tokenType == Token.TokenType.EndPunctuation && token.FirstChar == '.')
                        {
                            state = 30;
                            if (prevPrevToken.GetTokenType() == Token.TokenType.Other)
                            {
                                // If the token before the letter is an Other token holding one of
                                // these three characters, the period ends the sentence instead.
                                if (prevPrevToken.FirstChar == (char)176 || prevPrevToken.FirstChar == (char)186 || prevPrevToken.FirstChar == (char)730)
                                {
                                    state = (int)State.EndPunct;
                                }
                            }
                            NextToken();
                        }
                        else
                            state = 0;
                        break;

                    // An odd-length word made of alternating capitals and periods followed by '.'
                    // keeps the period inside the sentence. Example: "J.R" plus "." is consumed.
                    // In all cases the state returns to 0.
                    case 15:
                        if (tokenType == Token.TokenType.EndPunctuation && token.FirstChar == '.')
                        {
                            if (_IsAbbreviatedName(prevToken))
                            {
                                NextToken();
                            }
                        }
                        state = 0;
                        break;

                    // After a colon, gaps and one conjunction word are consumed, then PreBullet
                    // looks for a list marker.
                    case 20:
                        switch (tokenType)
                        {
                            case Token.TokenType.Gap:
                            case Token.TokenType.Ignore:
                                NextToken();
                                break;

                            case Token.TokenType.Word:
                                if (lexer.IsConjunction(token.Text, (int)token.Length))
                                    NextToken();
                                state = (int)State.PreBullet;
                                break;

                            default:
                                state = (int)State.PreBullet;
                                break;
                        }
                        break;

                    // Decides whether the token just before, an abbreviation, title, number or
                    // initial that includes its period, also ends the sentence. Only gaps are
                    // consumed here; other tokens are left for the state chosen.
                    case 30:
                        // A title such as "Dr." ends a sentence only when followed by a gap wider
                        // than one character. Otherwise it always continues, as in "Dr. Smith".
                        if (prevTokenType == Token.TokenType.Title)
                        {
                            if (tokenType == Token.TokenType.Gap && token.Length > 1)
                            {
                                fHitEndPunctuation = true;
                                state = (int)State.Post;
                            }
                            else
                                state = 0;
                        }
                        else
                        {
                            switch (tokenType)
                            {
                                // At the end of a paragraph the abbreviation ends the sentence,
                                // unless it was the only token. "No." alone still counts as a
                                // sentence.
                                case Token.TokenType.EndOfParagraph:
                                case Token.TokenType.EndOfStream:
                                    fHitEndOfParagraph = true;
                                    if (prevPrevToken.GetTokenType() != Token.TokenType.Null || prevToken.CaseInsensitiveCompare("No."))
                                    {
                                        fHitEndPunctuation = true;
                                    }
                                    state = (int)State.Done;
                                    break;

                                // A group that began right before the abbreviation, as in
                                // "(etc.)", keeps the sentence going. Any other closing bracket
                                // ends it.
                                case Token.TokenType.GroupEnd:
                                    if (prevPrevToken.GetTokenType() == Token.TokenType.GroupBegin)
                                    {
                                        state = 0;
                                    }
                                    else
                                    {
                                        fHitEndPunctuation = true;
                                        state = (int)State.Post;
                                    }
                                    break;

                                case Token.TokenType.EndPunctuation:
                                case Token.TokenType.Smiley:
                                    fHitEndPunctuation = true;
                                    state = (int)State.Post;
                                    break;

                                // A closing double quote or closing chevron after an abbreviation
                                // ends the sentence; a single quote does not.
                                case Token.TokenType.Quote:
                                    if (StringUtils.IsDoubleQuote(token.FirstChar) || StringUtils.IsChevronClose(token.FirstChar))
                                    {
                                        fHitEndPunctuation = true;
                                        state = (int)State.Post;
                                    }
                                    else
                                        state = 0;
                                    break;

                                // A gap of two or more characters ends the sentence. A single
                                // space needs the look-ahead of sub-state 40.
                                case Token.TokenType.Gap:
                                case Token.TokenType.Ignore:
                                    if (token.Length > 1)
                                    {
                                        fHitEndPunctuation = true;
                                        state = (int)State.Post;
                                    }
                                    else
                                    {
                                        state = 40;
                                        NextToken();
                                    }
                                    break;

                                default:
                                    state = 0;
                                    break;
                            }
                        }
                        break;

                    // Abbreviation followed by one space. prevPrevToken is now the abbreviation
                    // itself and token is the next word. A Done decision leaves that word
                    // unconsumed, so it starts the next sentence.
                    case 40:
                        switch (tokenType)
                        {
                            case Token.TokenType.GroupEnd:
                            case Token.TokenType.EndPunctuation:
                                fHitEndPunctuation = true;
                                state = (int)State.Post;
                                break;

                            case Token.TokenType.Word:
                            case Token.TokenType.NumPeriod:
                            case Token.TokenType.Abbreviation:
                            case Token.TokenType.BibleAbbreviation:
                            case Token.TokenType.Title:
                                // A Bible abbreviation followed by a number continues, as in "Gen.
                                // 3". Followed by anything else it ends the sentence.
                                if (prevPrevToken.GetTokenType() == Token.TokenType.BibleAbbreviation)
                                {
                                    if (token.IsNumeric())
                                        state = 0;
                                    else
                                    {
                                        fHitEndPunctuation = true;
                                        state = (int)State.Done;
                                    }
                                }
                                else if (lexer.IsNumIntro(prevPrevToken.Text, (int)prevPrevToken.Length))
                                {
                                    // After a number introducer, as the lexer defines it, a
                                    // numeral, number word, single letter or Roman numeral
                                    // continues the sentence. Any other word ends it.
                                    if (token.IsNumeric() || lexer.IsNumber0To9(token.Text, (int)token.Length) || (token.Length == 1 && char.IsLetter(token.FirstChar)) || _IsRomanNumeral(token))
                                        state = 0;
                                    else
                                    {
                                        fHitEndPunctuation = true;
                                        state = (int)State.Done;
                                    }
                                }
                                else
                                {
                                    // Otherwise only a capitalized word can start a new sentence:
                                    // after an abbreviation the lexer marks as a sentence ender,
                                    // or when the word is a likely first word. Lowercase words
                                    // always continue.
                                    if (char.IsUpper(token.FirstChar))
                                    {
                                        if (lexer.IsEndAbbreviation(prevPrevToken.Text, (int)prevPrevToken.Length))
                                        {
                                            fHitEndPunctuation = true;
                                            state = (int)State.Done;
                                            break;
                                        }

                                        // Absolute position just after the word. A period there
                                        // means the word is itself abbreviation-like, so it does
                                        // not count as a first word. The bound check keeps the
                                        // index inside valid text.
                                        var curPosition = pSIB.cchStart + token.Start + token.Length;
                                        if (lexer.IsLikelyFirstWord(token.Text, (int)token.Length) && curPosition < pSIB.cchBuff && pSIB.rgchBuff[curPosition] != '.')
                                        {
                                            fHitEndPunctuation = true;
                                            state = (int)State.Done;
                                            break;
                                        }
                                    }

                                    state = 0;
                                }
                                break;

                            case Token.TokenType.Ellipsis:
                            case Token.TokenType.GroupBegin:
                            default:
                                state = 0;
                                break;
                        }
                        break;

                    // After an ellipsis or smiley and a gap: a capitalized word starts a new
                    // sentence. Brackets and end punctuation are taken up by Post. Anything else
                    // continues.
                    case 60:
                        switch (tokenType)
                        {
                            case Token.TokenType.Word:
                            case Token.TokenType.NumPeriod:
                            case Token.TokenType.Abbreviation:
                            case Token.TokenType.BibleAbbreviation:
                            case Token.TokenType.Title:
                                if (char.IsUpper(token.FirstChar))
                                {
                                    fHitEndPunctuation = true;
                                    state = (int)State.Done;
                                }
                                else
                                    state = 0;
                                break;

                            // A quote ends the sentence with fHitEndPunctuation left as set in
                            // sub-state 80.
                            case Token.TokenType.Quote:
                                state = (int)State.Done;
                                break;

                            case Token.TokenType.GroupBegin:
                            case Token.TokenType.GroupEnd:
                            case Token.TokenType.EndPunctuation:
                                fHitEndPunctuation = true;
                                state = (int)State.Post;
                                break;

                            default:
                                state = 0;
                                break;
                        }
                        break;

                    // The ellipsis or smiley provisionally counts as end punctuation. If the
                    // dispatcher later meets a word, it clears the flag again.
                    case 80:
                        fHitEndPunctuation = true;
                        switch (tokenType)
                        {
                            case Token.TokenType.Gap:
                            case Token.TokenType.Ignore:
                                state = 60;
                                NextToken();
                                break;

                            case Token.TokenType.Ellipsis:
                            case Token.TokenType.SpacedEllipsis:
                            case Token.TokenType.Quote:
                                NextToken();
                                break;

                            // A period right after an ellipsis, as in "....", is consumed as part
                            // of it.
                            case Token.TokenType.EndPunctuation:
                                if (prevToken.GetTokenType() == Token.TokenType.Ellipsis && token.FirstChar == '.')
                                {
                                    NextToken();
                                }
                                else
                                {
                                    state = 0;
                                }
                                break;

                            default:
                                state = 0;
                                break;
                        }
                        break;

                    // A gap followed by an ellipsis consumes the ellipsis without marking an end;
                    // see the gap case in sub-state 0.
                    case 90:
                        switch (tokenType)
                        {
                            case Token.TokenType.Ellipsis:
                            case Token.TokenType.SpacedEllipsis:
                                NextToken();
                                state = 0;
                                break;

                            default:
                                state = 0;
                                break;
                        }
                        break;
                }
            }
            return state;
        }

        /// <summary>
        /// Runs after end punctuation has been consumed and decides whether the sentence is over.
        /// Closing punctuation and quotes go to Post, two spaces end it, and text glued to the
        /// punctuation returns to Body. After a single space following a mark other than a period,
        /// sub-state 10 looks at the next token.
        /// </summary>
        int EndPunct()
        {
            int state = 0;

            // Set on entry, because every path that reaches here has consumed end punctuation.
            fHitEndPunctuation = true;
            while (state >= 0)
            {
                if (tokenType == Token.TokenType.FullStop)
                {
                    return (int)State.FullStop;
                }

                switch (state)
                {
                    case 0:
                        switch (tokenType)
                        {
                            // A closing bracket after the punctuation, as in "(Yes.)", goes to
                            // Post with fFoundClosingGroup set. When groups are open, the text
                            // from the sentence start is also checked for letters or digits.
                            case Token.TokenType.GroupEnd:
                                {
                                    fFoundClosingGroup = true;
                                    state = (int)State.Post;
                                    if (groupTracker.HasUnmatchedOpeningGroups)
                                    {
                                        int cch = groupTracker.TopPosition;
                                        int ich = pSIB.cchStart;

                                        while (cch-- > 0)
                                        {
                                            if (!StringUtils.IsIgnoreOrIgnoreNonBreaking(pSIB.rgchBuff[ich]))
                                            {
                                                if (char.IsLetterOrDigit(pSIB.rgchBuff[ich++]))
                                                {
                                                    _FoundGroup(groupTracker, token, prevToken);
                                                    fFoundClosingGroup = false;
                                                    state = (int)State.PostGroup;
                                                    NextToken();
                                                    break;
                                                }
                                            }
                                        }
                                        state = (int)State.Post;
                                    }
                                    break;
                                }
                            case Token.TokenType.EndPunctuation:
                            case Token.TokenType.Smiley:
                                state = (int)State.Post;
                                break;

                            // A single quote is registered as a closing quote and consumed here. A
                            // double quote is left for Post, which switches its open-quote
                            // sub-state.
                            case Token.TokenType.Quote:
                                {
                                    state = (int)State.Post;
                                    if (StringUtils.IsSingleQuote(token.FirstChar))
                                    {
                                        quoteTracker.FoundQuote(token, false, false, false);
                                        _CheckForUnmatchedClosingQuotes(quoteTracker, token, prevToken);
                                        NextToken();
                                    }
                                }
                                break;

                            // Two or more spaces after end punctuation end the sentence at once.
                            // One space after a period or numbered period goes to Post without
                            // consuming it, and Post's gap rule decides. One space after other
                            // marks is consumed, and sub-state 10 looks ahead.
                            case Token.TokenType.Gap:
                            case Token.TokenType.Ignore:
                                if (token.Length > 1)
                                {
                                    state = (int)State.Done;
                                }
                                else
                                {
                                    if (prevToken.FirstChar == '.' || prevTokenType == Token.TokenType.NumPeriod)
                                    {
                                        state = (int)State.Post;
                                        break;
                                    }
                                    state = 10;
                                }
                                NextToken();
                                break;

                            default:
                                state = (int)State.Body;
                                break;
                        }
                        break;

                    // Punctuation followed by one space, as in "Why? ". More end punctuation
                    // returns to sub-state 0. A word or opening bracket usually starts a new
                    // sentence.
                    case 10:
                        switch (tokenType)
                        {
                            case Token.TokenType.EndPunctuation:
                                state = 0;
                                NextToken();
                                break;

                            case Token.TokenType.Word:
                            case Token.TokenType.NumPeriod:
                            case Token.TokenType.Abbreviation:
                            case Token.TokenType.BibleAbbreviation:
                            case Token.TokenType.Title:
                            case Token.TokenType.GroupBegin:
                                // Spanish text continues after a question or exclamation when the
                                // next token is lowercase or an opening bracket. French continues
                                // before words the lexer marks as not sentence-ending.
                                if (_isSpanish)
                                {
                                    if (char.IsLower(token.FirstChar) || token.FirstChar == '(')
                                    {
                                        state = (int)State.Body;
                                        break;
                                    }
                                }
                                if (_isFrench)
                                {
                                    if (lexer.IsNotEndWord(token.Text, (int)token.Length))
                                    {
                                        state = (int)State.Body;
                                        break;
                                    }
                                }
                                // Inside an open quote, Post handles the closing quote. Otherwise
                                // an open bracket that has not been closed yet makes PostGroup
                                // decide; with no open bracket the sentence is done.
                                if (quoteTracker.UnmatchedOpening())
                                {
                                    state = (int)State.Post;
                                }
                                else
                                {
                                    state = !fFoundClosingGroup && groupTracker.HasUnmatchedOpeningGroups ? (int)State.PostGroup : (int)State.Done;
                                }
                                break;

                            default:
                                if (quoteTracker.UnmatchedOpening())
                                {
                                    state = (int)State.Post;
                                }
                                else
                                {
                                    state = !fFoundClosingGroup && groupTracker.HasUnmatchedOpeningGroups ? (int)State.PostGroup : (int)State.Done;
                                }
                                break;
                        }
                        break;
                }
            }
            return state;
        }

        /// <summary>
        /// Consumes what may follow end punctuation, such as closing brackets, more punctuation,
        /// closing quotes and ignorable characters. It then ends the sentence, returns to Body, or
        /// hands a doubtful boundary to PostGroup. Sub-state 10 means no quote is open and 20 means
        /// one is; sub-state 0 asks the quote tracker again.
        /// </summary>
        int Post()
        {
            int state = 0;
            // Whether the token just before entry was an abbreviation. This lets a lowercase word
            // after "etc. " continue the sentence.
            bool fPrevTokenAbbreviation = prevTokenType == Token.TokenType.Abbreviation;

            while (state >= 0)
            {
                if (tokenType == Token.TokenType.FullStop)
                {
                    return (int)State.FullStop;
                }

                switch (state)
                {
                    case 0:
                    case 10:
                    case 20:
                        {
                            bool fGroupsUnmatched;

                            if (state == 0)
                            {
                                state = quoteTracker.UnmatchedOpening() ? 20 : 10;
                            }
                            switch (tokenType)
                            {
                                // The bracket is registered. It counts as the closing group when
                                // no groups were open before it, or when the group it closed was
                                // opened at position 0.
                                case Token.TokenType.GroupEnd:
                                    fGroupsUnmatched = groupTracker.HasUnmatchedOpeningGroups;
                                    _FoundGroup(groupTracker, token, prevToken);
                                    if (fGroupsUnmatched == false || groupTracker.TopPosition == 0)
                                    {
                                        fFoundClosingGroup = true;
                                    }
                                    NextToken();
                                    break;

                                // Punctuation such as a comma after the end mark, as in "Yes.,",
                                // means the sentence goes on.
                                case Token.TokenType.MiscPunctuation:
                                    state = (int)State.Body;
                                    break;

                                case Token.TokenType.EndPunctuation:
                                case Token.TokenType.Smiley:
                                    NextToken();
                                    break;

                                // A double quote flips the sub-state: with no quote open (10) it
                                // goes to 20, and inside a quote (20) it goes to 0 so the tracker
                                // decides again on the next loop.
                                case Token.TokenType.Quote:
                                    quoteTracker.FoundQuote(token, false, false, false);
                                    _CheckForUnmatchedClosingQuotes(quoteTracker, token, prevToken);
                                    if (StringUtils.IsDoubleQuote(token.FirstChar))
                                    {
                                        state = state == 10 ? 20 : 0;
                                    }
                                    NextToken();
                                    break;

                                case Token.TokenType.Ignore:
                                    NextToken();
                                    break;

                                // A single space right after a quote, with no closing bracket
                                // recorded, goes to PostGroup. With no quote open, a single space
                                // after a quote or bracket, or while brackets stay open, also goes
                                // there; any other gap ends the sentence. Inside a quote the gap
                                // is consumed and scanning goes on.
                                case Token.TokenType.Gap:
                                    if (!fFoundClosingGroup && token.Length == 1 && prevTokenType == Token.TokenType.Quote)
                                    {
                                        state = (int)State.PostGroup;
                                    }
                                    else if (state == 10)
                                    {
                                        state = !fFoundClosingGroup && token.Length == 1 && (prevTokenType == Token.TokenType.Quote || prevTokenType == Token.TokenType.GroupEnd || groupTracker.HasUnmatchedOpeningGroups) ? (int)State.PostGroup : (int)State.Done;
                                    }
                                    NextToken();
                                    break;

                                // A lowercase word after an abbreviation and one space returns to
                                // Body. Any other word ends the sentence without being consumed.
                                case Token.TokenType.Word:
                                    if (fPrevTokenAbbreviation && prevTokenType == Token.TokenType.Gap && prevToken.Length == 1 && char.IsLower(token.FirstChar))
                                        state = (int)State.Body;
                                    else
                                    {
                                        fHitEndOfParagraph = true;
                                        state = (int)State.Done;
                                    }
                                    break;

                                case Token.TokenType.EndOfParagraph:
                                case Token.TokenType.EndOfStream:
                                    fHitEndOfParagraph = true;
                                    state = (int)State.Done;
                                    break;

                                default:
                                    state = (int)State.Done;
                                    break;
                            }
                        }
                        break;
                }
            }
            return state;
        }

        /// <summary>
        /// Decides, after a closing bracket or quote and its gaps, whether the next token starts a
        /// new sentence. Capitalized words, numbers such as "2.", a quote after a gap and an
        /// opening bracket all end the sentence. A further closing bracket goes to Post, and other
        /// tokens return to Body.
        /// </summary>
        int PostGroup()
        {
            int state = 0;

            while (state >= 0)
            {
                if (tokenType == Token.TokenType.FullStop)
                {
                    return (int)State.FullStop;
                }

                switch (tokenType)
                {
                    case Token.TokenType.NumPeriod:
                        // A two-character number such as "1." or end punctuation already seen ends
                        // the sentence. A numeric token after a quote and a gap also ends it.
                        if (token.Length == 2 || fHitEndPunctuation)
                        {
                            state = (int)State.Done;
                        }
                        else
                        {
                            char ch = token.FirstChar;
                            if (char.IsUpper(ch))
                            {
                                state = (int)State.Done;
                            }
                            else if (prevTokenType == Token.TokenType.Gap && prevPrevToken.GetTokenType() == Token.TokenType.Quote && token.IsNumeric())
                            {
                                state = (int)State.Done;
                            }
                            else
                                state = (int)State.Body;
                        }
                        break;

                    // Example: in "(See below.) Then", "Then" is capitalized and ends the
                    // sentence; "(see below) and" returns to Body at "and".
                    case Token.TokenType.Word:
                    case Token.TokenType.Abbreviation:
                    case Token.TokenType.BibleAbbreviation:
                    case Token.TokenType.Title:
                        char cch = token.FirstChar;
                        if (char.IsUpper(cch))
                            state = (int)State.Done;

                        else if (prevTokenType == Token.TokenType.Gap && prevPrevToken.GetTokenType() == Token.TokenType.Quote && token.IsNumeric())
                        {
                            state = (int)State.Done;
                        }
                        else
                            state = (int)State.Body;
                        break;

                    case Token.TokenType.GroupEnd:
                        state = (int)State.Post;
                        break;

                    // A quote after a gap opens the next sentence; a quote glued to the previous
                    // token continues this one.
                    case Token.TokenType.Quote:
                        if (prevTokenType == Token.TokenType.Gap)
                            state = (int)State.Done;
                        else
                            state = (int)State.Body;
                        break;

                    case Token.TokenType.Gap:
                    case Token.TokenType.Ignore:
                        NextToken();
                        break;

                    case Token.TokenType.GroupBegin:
                        state = (int)State.Done;
                        break;

                    default:
                        state = (int)State.Body;
                        break;
                }
            }
            return state;
        }

        /// <summary>
        /// Handles a FullStop token. Every other state method jumps here when one is current. It
        /// consumes FullStop tokens and gaps, goes to EndPunct on end punctuation, and otherwise
        /// ends the sentence with fHitEndPunctuation set.
        /// </summary>
        int FullStop()
        {
            int state = 0;

            while (state >= 0)
            {
                switch (tokenType)
                {
                    case Token.TokenType.Gap:
                    case Token.TokenType.Ignore:
                    case Token.TokenType.FullStop:
                        NextToken();
                        break;

                    case Token.TokenType.EndPunctuation:
                        state = (int)State.EndPunct;
                        NextToken();
                        break;

                    case Token.TokenType.EndOfParagraph:
                    case Token.TokenType.EndOfStream:
                        fHitEndOfParagraph = true;
                        fHitEndPunctuation = true;
                        state = (int)State.Done;
                        break;

                    default:
                        fHitEndPunctuation = true;
                        state = (int)State.Done;
                        break;
                }
            }
            return state;
        }

        /// <summary>
        /// Saves the lexer position, counters, token window and copies of both trackers. The copies
        /// are made with the copy constructors, so later tracking does not change the snapshot.
        /// </summary>
        void SetBookmark(Bookmark bm)
        {
            lexer.SetBookmark();
            bm.Set = true;
            bm.Words = cWords;
            bm.WordChars = cWordChars;
            bm.NonSpaceChars = cNonSpaceChars;
            bm.Token = new Token(token);
            bm.PrevToken = new Token(prevToken);
            bm.PrevPrevToken = new Token(prevPrevToken);
            bm.GroupTracker = new GroupTracker(groupTracker);
            bm.QuoteTracker = new QuoteTracker(quoteTracker);
        }

        /// <summary>
        /// Restores the snapshot once and clears Set, so calling it a second time without a new
        /// SetBookmark does nothing.
        /// </summary>
        void GotoBookmark(Bookmark bm)
        {
            if (!bm.Set)
            {
                return;
            }
            lexer.GotoBookmark();
            bm.Set = false;
            cWords = bm.Words;
            cWordChars = bm.WordChars;
            cNonSpaceChars = bm.NonSpaceChars;
            token = new Token(bm.Token);
            prevToken = new Token(bm.PrevToken);
            prevPrevToken = new Token(bm.PrevPrevToken);
            groupTracker = new GroupTracker(bm.GroupTracker);
            quoteTracker = new QuoteTracker(bm.QuoteTracker);
        }

        /// <summary>
        /// True when the token alternates capital letter and period starting with a capital.
        /// Examples: "J.R" and "J.R." are true; "JR" and "j.R" are false. An empty token is true
        /// because the loop never runs.
        /// </summary>
        public static bool _IsAbbreviatedName(Token token)
        {
            int n = 0;

            for (int i = 0; i < token.Length; ++i)
            {
                char ch = token.Stream[token.Start + i];

                switch (n)
                {
                    case 0:
                        if (char.IsUpper(ch))
                        {
                            n = 1;
                        }
                        else
                        {
                            return false;
                        }
                        break;

                    case 1:
                        if (ch == '.')
                        {
                            n = 0;
                        }
                        else
                        {
                            return false;
                        }
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// True when the token is one or more digits followed by exactly "a", "o" or "er".
        /// Examples: "1o", "12a" and "3er" are true; "1", "o" and "1os" are false.
        /// </summary>
        static bool _IsSpanishOrdinal(Token token)
        {
            var tokenText = token.Text;
            int nLength = token.Length;
            int nTemp = 0;

            // Count the leading digits
            while (nTemp < nLength)
            {
                char ch = tokenText[nTemp];

                if (char.IsDigit(ch))
                    nTemp++;
                else
                    break;
            }

            // If the token does not start with a digit, then return false
            if (nTemp == 0)
                return false;

            // The digits must be followed by 'a', 'o' or 'er' for it to be a Spanish ordinal
            if (((nTemp == (nLength - 1)) && ((tokenText[nTemp] == 'a') ||
                (tokenText[nTemp] == 'o'))) ||
                ((nTemp == (nLength - 2)) && (tokenText[nTemp] == 'e') &&
                (tokenText[nTemp + 1] == 'r')))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when every character is a Roman numeral letter in either case. Letter order is not
        /// checked, so words such as "mix" or "civil" also pass, and empty text passes.
        /// </summary>
        static bool _IsRomanNumeral(Token token)
        {
            var tokenText = token.Text;
            char ch;

            foreach (var t in tokenText)
            {
                ch = t;

                if (("IiVvXxLlCcDdMm".IndexOf(ch) == -1))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// True for a Word of at least two characters whose first character is not a digit, with no
        /// period from the second character on, and which is not all Roman numeral letters.
        /// Examples: "Yes" is true; "a", "2b", "a.b" and "iv" are false. PreBullet treats only
        /// words that fail this test as possible list markers.
        /// </summary>
        static bool _IsValidOneWordSentence(Token token)
        {
            int cch = token.Length;
            int chPrev = 0;

            if (token._tt != Token.TokenType.Word || cch < 2)
            {
                return false;
            }

            chPrev = 1;
            for (int ich = 0; ich < cch; ich++)
            {
                char ch = token.Stream[token.Start + ich];

                switch (chPrev)
                {
                    case 1:
                        if (char.IsDigit(ch))
                        {
                            return false;
                        }
                        chPrev = 2;
                        break;

                    case 2:
                        if (ch == '.')
                        {
                            return false;
                        }
                        chPrev = 3;
                        break;

                    case 3:
                        if (ch == '.')
                        {
                            return false;
                        }
                        break;
                }
            }

            if (chPrev != 3)
                return false;

            return !_IsRomanNumeral(token);
        }

        /// <summary>
        /// Resets each quote kind (double, chevron, single) for which the tracker reports an
        /// unmatched closing quote, so one stray closing quote does not leave the tracker in a
        /// state that later decisions would misread.
        /// </summary>
        static void _CheckForUnmatchedClosingQuotes(QuoteTracker quoteTracker, Token token, Token tokenPrev)
        {
            if (quoteTracker.UnmatchedClosingDouble())
                quoteTracker.ResetDouble();

            if (quoteTracker.UnmatchedClosingChevron())
                quoteTracker.ResetChevron();

            if (quoteTracker.UnmatchedClosingSinglePossible())
                quoteTracker.ResetSingle();
        }

        /// <summary>
        /// Registers a bracket token with the group tracker. The value returned and the opening
        /// character reported back are discarded.
        /// </summary>
        static void _FoundGroup(GroupTracker groupTracker, Token token, Token prevToken)
        {
            char chOpening = '\0';
            groupTracker.IsMismatchedGroup(token, prevToken, ref chOpening);
        }

        /// <summary>
        /// Every value is negative, so the sub-state loops, which run while state &gt;= 0, exit as
        /// soon as a method picks a top-level state. Sub-state numbers (0 to 90) must stay
        /// non-negative so they never collide with these values.
        /// </summary>
        enum State
        {
            PreBullet = -1,
            Body = -2,
            EndPunct = -3,
            Post = -4,
            PostGroup = -5,
            FullStop = -6,
            Done = -7
        };
    }
}
