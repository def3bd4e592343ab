using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Common.Text
{
    /// <summary>
    /// This is a clean-room implementation of a Treebank tokenizer,
    /// which aims to reproduce the same results as the Sed scripts
    /// coming from the Treebank, but without using Sed.  Because of
    /// this it is much easier to use in the bowels of a larger program.
    /// 
    /// All the rules are taken from the original Sed scripts, and should correspond
    /// exactly with them.  If there are transductions that can not be done
    /// reasonably in .NET regular expressions, we should see about doing
    /// something different.
    /// 
    /// This tokenizer is "line-at-a-time" in the sense that no regular expression
    /// can match across a line-end character ("\n").  So, it it fine to pass it
    /// a paragraph at a time, if that is what you want, but passing larger strings
    /// containing "\n" would not always behave the same as the Sed scripts would,
    /// which were designed to operate a line at a time.
    /// 
    /// This tokenizer will always separate tokens with a space, but the input
    /// doesn't have to have spaces in it.  "I don't know." will come out as
    /// "I do n't know ."
    /// 
    /// Special transductions:
    /// 
    /// s/\u00A0/ /g # deal with non-breaking spaces introduced into some texts
    /// 
    /// </summary>
    public class TreebankToker
    {

        static RegexReplace[] s_rgrr = new RegexReplace[]{
		    new RegexReplace ("\\u00A0", " "),
		    new RegexReplace ("<([a-zA-Z][0-9]+)>(\"?)", " __opentag__$1__$2 "),
		    new RegexReplace ("<([a-zA-Z][0-9]+)/>(\"?)", " __selfclosetag__$1__$2 "),
		    new RegexReplace ("</([a-zA-Z][0-9]+)>(\"?)", " __closetag__$1__$2 "),
		    new RegexReplace ("^\"", "`` "),
            new RegexReplace ("^'", "` "),
		    new RegexReplace ("([ (\\[{<])\"", "$1 `` "),
		    new RegexReplace ("([ (\\[{<])'", "$1 ` "),
		    //      handle ellipses
		    new RegexReplace ("\\.\\.\\.", " ... "),
		    new RegexReplace ("([;:\\@\\#\\$\\%\\&])", " $1 "),
		    new RegexReplace ("(^|[^0-9]),($|[^0-9])", "$1 , $2"),
		    new RegexReplace ("([0-9]), ", "$1 , "),
		    new RegexReplace ("([^.])(\\.)([\\])}>\"']*)\\s*$", "$1 $2$3"),
		    new RegexReplace ("([?!])", " $1 "),
		    new RegexReplace ("([[\\][(){}<>])", " $1 "),
		    new RegexReplace ("\\(", "-LRB-"),
		    new RegexReplace ("\\)", "-RRB-"),
		    new RegexReplace ("\\[", "-LSB-"),
		    new RegexReplace ("\\]", "-RSB-"),
		    new RegexReplace ("\\{", "-LCB-"),
		    new RegexReplace ("\\}", "-RCB-"),
		    new RegexReplace ("--", " -- "),
		    new RegexReplace ("$", " "),
		    new RegexReplace ("^", " "),
		    new RegexReplace ("\"", " '' "),
		    new RegexReplace ("([^'])' ", "$1 ' "),
		    new RegexReplace ("'([sSmMdD]) ", " '$1 "),
		    new RegexReplace ("'ll ", " 'll "),
            new RegexReplace ("'re ", " 're "),
            new RegexReplace ("'ve ", " 've "),
            new RegexReplace ("n't ", " n't "),
		    new RegexReplace ("'LL ", " 'LL "),
		    new RegexReplace ("'RE ", " 'RE "),
            new RegexReplace ("'VE ", " 'VE "),
            new RegexReplace ("N'T ", " N'T "),
		    new RegexReplace (" ([Cc])annot ", " $1an not "),
		    new RegexReplace (" ([Dd])'ye ", " $1' ye "),
            new RegexReplace (" ([Gg])imme ", " $1im me "),
            new RegexReplace (" ([Gg])onna ", " $1on to "),
            new RegexReplace (" ([Gg])otta ", " $1ot to "),
            new RegexReplace (" ([Ll])emme ", " $1em me "),
            new RegexReplace (" ([Mm])ore'n ", " $1ore 'n "),
            new RegexReplace (" ([Tt])is ", " $1 is "),
            new RegexReplace (" ([Tt])was ", " $1 was "),
            new RegexReplace (" ([Ww])anna ", " $1an to "),
		    new RegexReplace (" __opentag__([a-zA-Z][0-9]+)__ ", " <$1> "),
		    new RegexReplace (" __selfclosetag__([a-zA-Z][0-9]+)__ ", " <$1/> "),
            new RegexReplace (" __closetag__([a-zA-Z][0-9]+)__ ", " </$1> "),
		    new RegexReplace (" +", " "),
		    new RegexReplace ("^ +", ""),
		    new RegexReplace (" +$", "")
	    };

        /// <summary>
        /// This passes a string through a series of regular expression filters.
        /// Normally, the string is line at a time (although
        /// there is no reason that a longer string might not work, even while not being
        /// identical to the Treebank scripts).
        /// 
        /// </summary>
        public static string TokenizeSentence (string sLine)
        {

            // The rules run in array order, and several depend on earlier ones, as noted on the
            // rules themselves.
            foreach (RegexReplace rr in s_rgrr) {
                sLine = rr.Replace (sLine);
            }

            return (sLine);

        }

        static readonly Regex rQuot1 = new Regex("^\"", RegexOptions.Compiled);
        static readonly Regex rQuot2 = new Regex("^'", RegexOptions.Compiled);
        static readonly Regex rQuot3 = new Regex("([ (\\[{<])\"", RegexOptions.Compiled);
        static readonly Regex rQuot4 = new Regex("([ (\\[{<])'", RegexOptions.Compiled);
        static readonly Regex rPunct = new Regex("([;:\\@\\#\\$\\%\\&])", RegexOptions.Compiled);
        static readonly Regex rComma1 = new Regex("(^|[^0-9]),([^0-9]|$)", RegexOptions.Compiled);
        static readonly Regex rComma2 = new Regex("([0-9]),( |$)", RegexOptions.Compiled);
        static readonly Regex rEndP = new Regex("([^.])(\\.)([\\])}>\"']*)\\s*$", RegexOptions.Compiled);
        static readonly Regex rQuestEx = new Regex("([?!])", RegexOptions.Compiled);
        static readonly Regex rBrac = new Regex("([[\\][(){}<>])", RegexOptions.Compiled);
        static readonly Regex rApos1 = new Regex("([^'])' ", RegexOptions.Compiled);
        static readonly Regex rApos2 = new Regex("'([smd]) ", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static readonly Regex[] rContr1 = new Regex[]{
            new Regex("('ll )", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex("('re )", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex("('ve )", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex("(n't )", RegexOptions.IgnoreCase | RegexOptions.Compiled)
        };
        static readonly Regex[] rContr2 = new Regex[]{
            new Regex(" (can)(not) ", RegexOptions.IgnoreCase | RegexOptions.Compiled), 
            new Regex(" (d')(ye) ", RegexOptions.IgnoreCase | RegexOptions.Compiled), 
            new Regex(" (gim)(me) ", RegexOptions.IgnoreCase | RegexOptions.Compiled), 
            new Regex(" (lem)(me) ", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(" (more)('n) ", RegexOptions.IgnoreCase | RegexOptions.Compiled), 
            new Regex(" (t)(is) ", RegexOptions.IgnoreCase | RegexOptions.Compiled), 
            new Regex(" (t)(was) ", RegexOptions.IgnoreCase | RegexOptions.Compiled) 
        };
        static readonly Regex[] rContr3 = new Regex[]{
            new Regex(" (wan)na ", RegexOptions.Compiled),
            new Regex(" (gon)na ", RegexOptions.Compiled),
            new Regex(" (got)ta ", RegexOptions.Compiled)
        };
        static readonly Regex rSpace = new Regex(" +", RegexOptions.Compiled);
        static readonly Regex rSpaceBegin = new Regex("^ +", RegexOptions.Compiled);
        static readonly Regex rSpaceEnd = new Regex(" +$", RegexOptions.Compiled);
        static readonly Regex rTokenizable = new Regex("([[\\](){}<>\\.?!,'\";:\\@\\#\\$\\%\\&]|--|cannot|gimme|lemme|tis|twas|wanna|gonna|gotta)", RegexOptions.Compiled);

        /// <summary>
        /// This tokenize a string which contains multiple words, and which might
        /// contain clitics.  "don't" will come out "do n't", but will be regulated
        /// as only one word.   
        /// </summary>
        /// <param name="word">The thing to tokenize</param>
        /// <param name="final">Whether this is the end of the sentence, which is
        /// crucial when processing strings such as quotes which need different
        /// treatment depending on context.</param>
        public static string TokenizeWord(string word, bool final)
        {

		    string s = rQuot1.Replace(word, "`` ");
		    s = rQuot2.Replace(s, "` ");
		    s = rQuot3.Replace(s, "$1 `` ");
		    s = rQuot4.Replace(s, "$1 ` ");
		    s = s.Replace("...", " ... ");
		    s = rPunct.Replace(s, " $1 ");
		    s = rComma1.Replace(s, "$1 , $2");
		    s = rComma2.Replace(s, "$1 , ");
		    // The sentence-final period rule applies only to the last word of a line.
		    if (final)
			    s = rEndP.Replace(s, "$1 $2$3");
		    s = rQuestEx.Replace(s, " $1 ");
		    s = rBrac.Replace(s, " $1 ");
		    s = s.Replace("(", "-LRB-");
		    s = s.Replace(")", "-RRB-");
		    s = s.Replace("[", "-LSB-");
		    s = s.Replace("]", "-RSB-");
		    s = s.Replace("{", "-LCB-");
		    s = s.Replace("}", "-RCB-");
		    s = s.Replace("--", " -- ");
		    // Padding both ends lets the space-delimited contraction patterns match a whole word.
		    s = (' ' + s + ' ');
		    s = s.Replace ("\"", " '' ");
		    s = rApos1.Replace(s, "$1 ' ");
		    s = rApos2.Replace(s, " '$1 ");
		    foreach( Regex r in rContr1) 
			    s = r.Replace(s, "$1 ");
		    // Groups keep the input's casing, for example "Cannot" becomes "Can not".
		    foreach( Regex r in rContr2) 
			    s = r.Replace(s, " $1 $2 ");
		    foreach( Regex r in rContr3) 
			    s = r.Replace(s, " $1 to ");

            s = rSpace.Replace(s, " ");
            s = rSpaceBegin.Replace(s, "");
		    s = rSpaceEnd.Replace(s, "");

		    return s;
        }


        public class ShortTokenInfo
        {

            public string LexicalItem;
            public int OriginalToken;

        }

        public static List<ShortTokenInfo> TokenizeWithTokenPointers(string sLine)
        {

            var vRes = new List<ShortTokenInfo>();

            // Splitting on single spaces gives an empty token for each repeated space. Empty
            // tokens match no tokenizable pattern and are kept as empty items.
            var rgWSTok = sLine.Split(new []{' '});

            for (int iTok=0; iTok<rgWSTok.Length; iTok++) {

                var sTok = rgWSTok[iTok];

                // For common case, where there are regular words, do a quick bypass
                if (! rTokenizable.IsMatch(sTok)) {
                    vRes.Add(new ShortTokenInfo{
                        LexicalItem = sTok,
                        OriginalToken = iTok
                    });
                    continue;
                }

                // Only the last whitespace token is treated as sentence-final. Every sub-token
                // keeps its whitespace-token index.
                var rgTTok = WhitespaceTokenize.TokenizeToArray(TokenizeWord(sTok, iTok == rgWSTok.Length-1));

                foreach (var sTTok in rgTTok) {
                    vRes.Add(new ShortTokenInfo
                    {
                        LexicalItem = sTTok,
                        OriginalToken = iTok
                    });
                }

            }
        
            return vRes;

        }

        // Tokenizes an original "source" sentence and find the token breaks
        public static List<TokenInfo> TokenizeWithBackpointers(string sLine)
        {

            // First, process them sentence by sentence, retaining pointers to the
            // token spans in the original source sentence
            string s = TokenizeSentence(sLine);

            var tokens =  WhitespaceTokenize.TokenizeToArray(s);

            // Alignment runs against the whole raw line, so spans are character offsets into
            // sLine.
            return AdjustTokenRangeWithBackMapping(sLine, tokens);
        }

        public class TokenInfo
        {
            public string LexicalItem;
            public Range<int> OriginalSpan;
            
        }

        public static List<TokenInfo> AdjustTokenRangeWithBackMapping(string inputSent, string[] tokenStrings)
        {

            var tinfos = new List<TokenInfo>();

            var sb = new StringBuilder();
            int l = 0; // current pseudo-tokenized string length
            for (int i = 0; i < tokenStrings.Length; i++)
            {
                string tokenToken = tokenStrings[i];

                if ( l > 0 )
                { 
                    // count for white-space between tokens in pseudo-tokenized string
                    sb.Append(' ');
                    l++;
                }

                // canonicalize the token string
                // don't transform to HTML ...
                string tokenString;
                switch (tokenToken)
                {
                    case "-LRB-":
                        tokenString = "("; 
                        break;
                    case "-RRB-":
                        tokenString = ")"; 
                        break;
                    case "-LSB-":
                        tokenString = "["; 
                        break;
                    case "-RSB-":
                        tokenString = "]"; 
                        break;
                    case "-LCB-":
                        tokenString = "{"; 
                        break;
                    case "-RCB-":
                        tokenString = "}"; 
                        break;
                    default:
                        tokenString = tokenToken;
                        break;
                }

                // The span length is taken from the restored bracket, so it fits the one input
                // character, while LexicalItem keeps the -LRB- form.
                int n = tokenString.Length;

                // record pseudo-token span in pseudo-tokenized string
                tinfos.Add(new TokenInfo
                {
                    LexicalItem = tokenToken,
                    OriginalSpan = new Range<int>(l, l + n - 1)
                });

                // push the actual string
                sb.Append(tokenString);

                l += n;
            }

            string tokenizedSentence = sb.ToString();

            int[] backMapping = ConstructBackMapping(inputSent, tokenizedSentence);

            // adjust the pseudo-token spans to match the spans back to the input sentence
            foreach (var tinfo in tinfos)
            {
                Range<int> newSpan = new Range<int>();
                for (int i = tinfo.OriginalSpan.Min; i <= tinfo.OriginalSpan.Max; i++)
                {
                    // Characters added by the tokenizer map to -1 and are left out of the token's
                    // original span.
                    if (backMapping[i] != -1)
                        newSpan.Add(backMapping[i]);
                }
                tinfo.OriginalSpan = newSpan;
            }

            return tinfos;
        }

        public static List<SentenceSeparator.SentenceBounds> AdjustSentencesWithBackMapping(string inputParagraph, string tokenizedParagraph)
        {

            var sents = new List<SentenceSeparator.SentenceBounds>();

            var sb = new StringBuilder();

            var splits = tokenizedParagraph.Split(new[] {'\n'}, StringSplitOptions.RemoveEmptyEntries);

            int l = 0; // current pseudo-tokenized string length
            foreach (var sline in splits)
            {
                // Brackets are restored so each aligns one-to-one with its input character. Quote
                // tokens are left as they are and aligned by the search.
                string s = sline.Replace("-LRB-","(");
                s = s.Replace("-RRB-",")");
                s = s.Replace("-LSB-","[");
                s = s.Replace("-RSB-","]");
                s = s.Replace("-LCB-","{");
                s = s.Replace("-RCB-","}");

                int n = s.Length;

                // record pseudo-token span in pseudo-tokenized string
                sents.Add(new SentenceSeparator.SentenceBounds {
                    IsSentence = true,
                    SentenceLength = s.Length, 
                    StartingPosition = l });

                // push the actual string
                sb.Append(s);
                // Every sentence, the last included, is followed by one space, so each sentence is
                // n+1 characters of the joined string.
                sb.Append(" ");

                l += n + 1;
            }

            string tokenizedSentences = sb.ToString();

            int[] backMapping = ConstructBackMapping(inputParagraph, tokenizedSentences);

            // adjust the pseudo-token spans to match the spans back to the input sentence
            foreach (var sentinfo in sents)
            {
                Range<int> newSpan = new Range<int>();
                // The inclusive bound reaches the space appended after the sentence. That space
                // always exists, so the index stays inside the mapping.
                for (int i = sentinfo.StartingPosition; i <= sentinfo.StartingPosition + sentinfo.SentenceLength; i++)
                {
                    if (backMapping[i] != -1)
                        newSpan.Add(backMapping[i]);
                }
                sentinfo.StartingPosition = newSpan.Min;
                sentinfo.SentenceLength = newSpan.Max - newSpan.Min + 1;
            }

            return sents;
        }


        /// <summary>
        /// Construct an int array that maps each character index in a source string to its
        /// corresponding character index in a tokenized version of it, or to 
        /// -1 if no corresponding character exists (i.e. it is a character added by the tokenizer).
        /// </summary>
        private static int[] ConstructBackMapping(string originalString, string tokenizedString)
        {

            // Set up state data
            char[] s1 = originalString.ToCharArray();
            // The returned array is indexed by position in the tokenized string and holds the
            // aligned original index, so its length is N, not M.
            char[] s2 = tokenizedString.ToCharArray();

            int M = s1.Length;
            int N = s2.Length;

            // Do A* search
            var cBest = FindBestCandidate(s1, s2, M, N);

            // Extract the backpointer chain to get the solution, and build the output int array
            int[] origInterpolationPoints = new int[N];
            for (int i = 0; i < N; i++)
                origInterpolationPoints[i] = -1;

            // Walk the chain back from the end state. Only diagonal steps (match or substitution)
            // record a mapping; tokenized characters reached by an insert step stay -1.
            for (var cCurr = cBest; cCurr.Backpointer != null; cCurr = cCurr.Backpointer)
            {
                if (cCurr.Pos1 > cCurr.Backpointer.Pos1 &&
                    cCurr.Pos2 > cCurr.Backpointer.Pos2)
                {
                    // A step from (p1,p2) to (p1+1,p2+1) consumes the characters at p1 and p2, so
                    // the mapping is recorded at the backpointer's positions, not the current
                    // ones.
                    origInterpolationPoints[cCurr.Backpointer.Pos2] = cCurr.Backpointer.Pos1;
                }
            }

            return origInterpolationPoints;
        }

        static private Candidate FindBestCandidate(char[] origChars, char[] tokChars, int M, int N)
        {

            Candidate cBest = null;

            // We keep track of nodes (positions) that we have evaluated already
            // We only make sure that we have not looked at the same position (x,y) twice
            // It is OK to look at a position that we have looked at using a different set of backpointers
            LinkedListNode<int>[] closerLists = new LinkedListNode<int>[M + N + 2];

            var pq = new IntPrioQueue();


            var cCurr = new Candidate
            {
                Pos1 = 0,
                Pos2 = 0,
                Cost = 0,
                CompletionCost = ComputeCompletionCost(M, N, DELETE_COST, TREEBANKCOST),
                Backpointer = null
            };

            while (true)
            {
                // $$ Check if it is already in the CLOSED list
                //  If it is, pull new Candidate from the queue and repeat
                bool bAlreadyDone = false;
                // Closed positions are bucketed by anti-diagonal Pos1+Pos2. Each step raises it by
                // 1 or 2, so indices stay within 0..M+N, inside the M+N+2 slots.
                int ix = cCurr.Pos1 + cCurr.Pos2;
                for (var n = closerLists[ix]; n != null; n = n.Next)
                {
                    if (n.Data == cCurr.Pos2)
                    {
                        bAlreadyDone = true;
                        break;
                    }
                }

                if (bAlreadyDone)
                {
                    cCurr = pq.Dequeue();
                }
                else
                {
                    // Add the candidate to the CLOSED list
                    closerLists[ix] = new LinkedListNode<int> { Data = cCurr.Pos2, Next = closerLists[ix] };

                    // CHECK IF THIS POTENTIAL BEST CANDIDATE HAS REACHED THE END OF EITHER STRING
                    // BOTH ARE POSSIBLE AT THE SAME TIME

                    bool bCanAdvance1 = cCurr.Pos1 < M;
                    bool bCanAdvance2 = cCurr.Pos2 < N;

                    // 1. Advance original string - DELETE

                    if (bCanAdvance1)
                    {
                        pq.Enqueue(new Candidate
                            {
                                Pos1 = cCurr.Pos1 + 1,
                                Pos2 = cCurr.Pos2,
                                Cost = cCurr.Cost + DELETE_COST,
                                CompletionCost = ComputeCompletionCost(M - cCurr.Pos1 - 1, N - cCurr.Pos2, DELETE_COST, TREEBANKCOST),
                                Backpointer = cCurr
                            });
                    }
                    else if (!bCanAdvance2)
                    {   // Can't advance anymore in either - TERMINATE
                        // The first candidate to reach (M,N) is the one returned. The completion
                        // cost never overestimates, because 4 is the cheapest step that consumes a
                        // tokenized character, and the queue is drained in total-cost order.
                        cBest = cCurr;
                        break;
                    }

                    // 2. Advance the tokenized string - INSERT
                    if (bCanAdvance2)
                    {
                        // Tokenizer-added spaces cost 4 instead of 5, so alignments that explain
                        // extra spaces as insertions win ties against other edits.
                        int cost = tokChars[cCurr.Pos2] == ' ' ? TREEBANKCOST : INSERT_COST;  // Hardwire lower cost for spaces added by Treebank tokenizer
                        pq.Enqueue(new Candidate
                            {
                                Pos1 = cCurr.Pos1,
                                Pos2 = cCurr.Pos2 + 1,
                                Cost = cCurr.Cost + cost,
                                CompletionCost = ComputeCompletionCost(M - cCurr.Pos1, N - cCurr.Pos2 - 1, DELETE_COST, TREEBANKCOST),
                                Backpointer = cCurr
                            });
                    }

                    // 3. Advance both strings - MATCH OR SUBSTITUTE
                    // It is usually best to perform this, and if we can perform this, we should perform this;
                    // the other operations only make sense when this operation is not possible

                    if (bCanAdvance1 && bCanAdvance2)
                    {
                        // A space in the tokenized string may only be consumed diagonally against
                        // a space in the original. A space added by the tokenizer must go through
                        // the cheaper insert branch.
                        if (tokChars[cCurr.Pos2] != ' ' || origChars[cCurr.Pos1] == ' ')
                        {  // let the other branch resolve very specific ' ':' ' skips

                            int costMatchSubst = origChars[cCurr.Pos1] == tokChars[cCurr.Pos2] ? 0 : SUBST_COST;
                            var cMS = new Candidate
                            {
                                Pos1 = cCurr.Pos1 + 1,
                                Pos2 = cCurr.Pos2 + 1,
                                Cost = cCurr.Cost + costMatchSubst,
                                CompletionCost = cCurr.CompletionCost, // changes by equal amt for both args, so no change
                                Backpointer = cCurr
                            };
                            // follow this lattice path right away if it is a match
                            // or has the current best cost
                            if (costMatchSubst == 0 || cMS.TotalCost == pq.BestCost)
                            {
                                // A match keeps the parent's cost and completion cost, and so its
                                // total. Following it at once, without queueing, keeps the search
                                // in cost order while skipping the queue.
                                cCurr = cMS; // pull it off pq.  Awful kluge.
                                continue;
                            }
                            else
                            {
                                pq.Enqueue(cMS);
                            }
                        }
                    }

                    cCurr = pq.Dequeue();

                }
            }

            return cBest;
        }

        /// <summary>
        /// DELETE COST * (Length of remaining string1 - Length of remaining string2)
        /// or
        /// INSERT COST * (Length of remaining string2 - Length of remaining string1)
        /// if either is positive
        /// </summary>
        /// <param name="M">Original string length</param>
        /// <param name="N">Tokenized string length</param>
        private static int ComputeCompletionCost(int M, int N, int DELETE_COST, int INSERT_COST)
        {
            // For example, 3 original and 5 tokenized characters left cost 4*2=8, while 7 and 4
            // left cost 5*3=15. The INSERT_COST parameter receives TREEBANKCOST at every call.
            if (M > N)
                return DELETE_COST * (M - N);
            return INSERT_COST * (N - M);
        }


        /// <summary>
        /// Output the candidate to console (for debugging)
        /// </summary>
        private static void PrintCandidate(Candidate cBest, char[] s1, char[] s2)
        {
            // Output pairs each step as "|" plus the original character or "_", then the tokenized
            // character or "_".
            if (cBest.Backpointer == null)
                return;
            PrintCandidate(cBest.Backpointer, s1, s2);
            Console.Write("|");
            if (cBest.Backpointer.Pos1 < cBest.Pos1)
                Console.Write(s1[cBest.Backpointer.Pos1]);
            else
                Console.Write("_");
            if (cBest.Backpointer.Pos2 < cBest.Pos2)
                Console.Write(s2[cBest.Backpointer.Pos2]);
            else
                Console.Write("_");
        }


        private const int INSERT_COST = 5;
        private const int DELETE_COST = 5;
        /// <summary>
        /// TREEBANKCOST is also used as the per-character rate in the completion estimate. It must
        /// stay the lowest insert cost, or the estimate could exceed the true remaining cost.
        /// </summary>
        private const int TREEBANKCOST = 4;
        /// <summary>
        /// A substitution (5) is cheaper than a delete plus an insert (10), so a differing
        /// character pair such as a quote against a backquote tends to be aligned rather than
        /// skipped.
        /// </summary>
        private const int SUBST_COST = 5;

        /// <summary>
        /// Integer Priority queue for branch and bound
        /// </summary>
        internal class IntPrioQueue
        {

            int minVal = Int32.MaxValue;
            LinkedListNode<Candidate>[] d = new LinkedListNode<Candidate>[100];


            /// <summary>
            /// Adds the candidate to the priority queue (BY COST)
            /// </summary>
            /// <param name="c"></param>
            internal void Enqueue(Candidate c)
            {  // insert in sorted order

                int cost = c.TotalCost;
                // Buckets are indexed directly by total cost. A cost past the end grows the array
                // to at least cost+20 entries.
                if (d.Length <= cost)
                {
                    // INCREMENT THE SIZE OF THE LIST

                    // expand the array
                    int newsize = Math.Max(cost + 20, d.Length + 20);
                    var d2 = new LinkedListNode<Candidate>[newsize];
                    Array.Copy(d, d2, d.Length);
                    d = d2;
                }

                // within the bucket for this cost, add the candidate c after every candidate that is at least as far along
                LinkedListNode<Candidate> currp = null;
                LinkedListNode<Candidate> currn = d[cost];

                // need to go through this FULLY
                // as best candidates as defined by cost + heuristic might not be the best when combined
                while (currn != null && c.Pos1 + c.Pos2 <= currn.Data.Pos1 + currn.Data.Pos2)
                {
                    currp = currn;
                    currn = currn.Next;
                }

                var the = new LinkedListNode<Candidate> { Data = c, Next = currn };
                if (currp == null)
                {
                    d[cost] = the;
                }
                else
                {
                    currp.Next = the;
                }

                if (cost < minVal)
                    minVal = cost;
            }


            /// <summary>
            /// Pops the top of the candidate stack
            /// </summary>
            internal Candidate Dequeue()
            {
                // minVal only falls in Enqueue and only rises here, so empty low buckets are
                // skipped once. An exhausted queue throws.
                while (minVal < d.Length)
                {
                    var curr = d[minVal];
                    if (curr != null)
                    {
                        d[minVal] = curr.Next;
                        return curr.Data;
                    }
                    minVal++;
                }
                throw new Exception("empty queue");
            }


            /// <summary>
            /// No queued candidate has a total below this, though the bucket at this value may
            /// already be empty.
            /// </summary>
            internal int BestCost
            {
                get { return minVal; }
            }
        }


        public class LinkedListNode<T>
        {
            public LinkedListNode<T> Next;
            public T Data = default(T);
        }


        /// <summary>
        /// A candidate position in computing an edit distance
        /// </summary>
        internal class Candidate
        {

            internal int Pos1;
            internal int Pos2;
            internal int Cost;
            internal int CompletionCost;
            internal Candidate Backpointer;

            internal int TotalCost
            {
                get { return Cost + CompletionCost; }
            }

            public override string ToString()
            {
                return string.Format("{0,3}/{1,3} : {2,4}={3,4}+{4,4}  {5}",
                    Pos1, Pos2, TotalCost, Cost, CompletionCost, Sig());
            }


            /// <summary>
            /// v marks an insert, ^ a delete, = a match and X a substitution. Only the origin (0,0)
            /// lacks a backpointer.
            /// </summary>
            public string Sig()
            {
                if ((Pos1 == 0) && (Pos2 == 0))
                    return "";
                string s = Backpointer.Sig();
                if (Pos1 == Backpointer.Pos1)
                    return s + "v";
                if (Pos2 == Backpointer.Pos2)
                    return s + "^";
                if (Cost == Backpointer.Cost)
                    return s + "=";
                return s + "X";
            }
        }

    }
}
