/*
 * Represents one translation as an ordered list of TransOp steps and offers ways to build,
 * transform, score and print that list. The builders ReadFromString, ReadFromAlign, Invert and
 * SimpleAlignMe thread a target-side Context, seeded with the begin-of-sentence symbol, through
 * Shift after every op, so each op sees the history of the ops before it. The align, invert and
 * simple-align builders also append a final op that emits the end-of-sentence token. SourceSent,
 * WriteToFile and PrettyPrint read the first op, so they need at least one op. ExpandedOps and the
 * static streams turn derivations into runs of ops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Common.Text;
using Common.Collections;

namespace Common.Morph
{
    public class Derivation: IComparable<Derivation>, IEquatable<Derivation>
    {
        /// <summary>
        /// Ops in left-to-right order; the builders in this class give every op the same source
        /// sentence, so the first op stands for all of them.
        /// </summary>
        private List<TransOp> m_ops;

        public Derivation()
        {
            m_ops = new List<TransOp>();
        }

        public Derivation(Derivation d)
        {
            // Copies the list so that Add or Reverse on the copy leaves the original's order
            // intact.
            m_ops = new List<TransOp>(d.m_ops);
        }

        /// <summary>
        /// Reverses the order of the translation ops
        /// </summary>
        public void Reverse()
        {
            m_ops.Reverse();
        }

        public void Add(TransOp transOp)
        {
            m_ops.Add(transOp);
        }

        public IEnumerable<TransOp> Ops()
        {
            return m_ops;
        }

        /// <summary>
        /// The output of this derivation as a single string
        /// </summary>
        /// <returns></returns>
        public string Output(Common.Text.IVocab voc)
        {
            // Joins the token ids from Output() into text through the vocabulary.
            return VocabUtils.Untokenize(Output(), voc);
        }

        /// <summary>
        /// The graph-phone strings of all non-empty ops, separated by spaces
        /// </summary>
        /// <returns></returns>
        public string GraphPhoneString(Common.Text.IVocab v)
        {
            StringBuilder sb = new StringBuilder();
            // Marks the first written op, so a space goes only between ops and never before the
            // first or after the last.
            bool b = true;
            foreach (var op in m_ops)
            {
                if (!op.IsNoOp())
                {
                    if (b) b = false;
                    else sb.Append(" ");
                    sb.Append(op.GraphPhone(v));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The output of this derivation in entirety
        /// </summary>
        /// <returns></returns>
        public IList<int> Output()
        {
            // Concatenates target phrases in op order, skipping no-ops; ops with targets [3,4] and
            // [7] give [3,4,7].
            List<int> l = new List<int>();
            foreach (TransOp transOp in m_ops)
            {
                if (!transOp.IsNoOp())
                {
                    foreach (int i in transOp.TargetPhrase)
                    {
                        l.Add(i);
                    }
                }
            }

            return l;
        }

        /// <summary>
        /// The score of a derivation is the sum of the scores of its ops
        /// </summary>
        /// <returns></returns>
        public double Score()
        {
            // An empty derivation scores 0.0.
            double dScore = 0.0;
            foreach(TransOp transOp in m_ops)
            {
                dScore += transOp.Score;
            }
            return dScore;
        }

        /// <summary>
        /// The entire source sentence for this derivation
        /// </summary>
        /// <returns></returns>
        public SourceSequence SourceSent()
        {
            return m_ops[0].SourceSent;
        }

        public bool IsEmpty()
        {
            return m_ops.Count == 0;
        }

        public bool ContainsDeletion()
        {
            foreach (TransOp tr in m_ops)
            {
                // A deletion is any op, no-ops included, whose target phrase is empty.
                if (tr.TargetPhrase.Count == 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Writes this derivation to the text writer in the derivation file format
        /// </summary>
        /// <param name="tw"></param>
        public void WriteToFile(TextWriter tw)
        {
            // Line layout: a source of [5,7] with ops (0,0)->[3,4] and (1,1)->[9] writes "5,7", a
            // tab, "0,0|3,4 1,1|9 " and then a newline; ReadFromString parses the same layout.
            IList<int> lisrc = new Phrase();
            lisrc = m_ops[0].SourceSent;
            bool b = true;

            /* All the ints in the source sentence in comma separated form */
            foreach (int i in lisrc)
            {
                if (b) // don't print the comma for the first character
                    b = false;
                else
                    tw.Write(',');

                tw.Write(i);
            }

            /* The tab character */
            tw.Write('\t');

            foreach (TransOp trop in m_ops)
            {
                // write the indices in the form 23,14
                tw.Write(trop.Left);
                tw.Write(',');
                tw.Write(trop.Right);
                tw.Write('|');
                
                // write the target phrase in comma sep form
                b = true;
                foreach (int i in trop.TargetPhrase)
                {
                    if (b) //no comma for the first one
                        b = false;
                    else
                        tw.Write(',');
                    tw.Write(i);
                }

                // space between words
                tw.Write(' ');
            }

            tw.WriteLine();
        }

        public string PrettyPrint(IVocab v)
        {
            StringBuilder res = new StringBuilder();
            String sep = "\t";

            // Spaces are stripped from the untokenized source and output, so each side prints as
            // one unbroken string.
            res.Append(VocabUtils.Untokenize(SourceSent(), v).Replace(" ", ""));
            res.Append("->");
            res.Append(VocabUtils.Untokenize(Output(), v).Replace(" ", ""));
            res.Append(sep);

            foreach (TransOp trop in Ops())
            {
                if (!trop.IsNoOp())
                {
                    res.Append(trop.SourcePhrase.PrettyPrint(v).Replace(" ", " "));
                    res.Append("==>");
                    res.Append(trop.TargetPhrase.PrettyPrint(v).Replace(" ", " "));
                    res.Append(" ; ");
                }
            }
            return res.ToString();
        }

        /// <summary>
        /// Populates this object with data from the input string
        /// </summary>
        /// <param name="sLine"> the input string in derivation file format</param>
        /// <param name="fh"> the feature handler supplying history size and sentence symbols</param>
        public void ReadFromString(String sLine, IFeatureHandler fh)
        {
            // The history size and begin-of-sentence symbol seed the first op's context; later
            // contexts come from shifting by each target phrase.
            int iDefHistSize = fh.TgtGramSize;
            int iBegSymbol = fh.BeginOfSentence;
            SourceSequence lSrcSent = new SourceSequence();

            // The tab splits the line into source ids and ops; RemoveEmptyEntries skips leading or
            // doubled tabs.
            String[] sParts = sLine.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
            String[] sSrcSent = sParts[0].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // the src sentence
            foreach (String sWord in sSrcSent)
            {
                lSrcSent.Add(Int32.Parse(sWord));
            }

            // all the elements
            String[] sElems = sParts[1].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context currCont = new Context(iDefHistSize, iBegSymbol);
            foreach (String sElem in sElems)
            {
                // The split on '|' keeps empty entries, so an op written as "L,R|" still has a
                // second part and gets an empty target phrase.
                String[] sTgtParts = sElem.Split(new char[] { '|' }, StringSplitOptions.None);
                String[] sLeftRight = sTgtParts[0].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                int iLeft = Int32.Parse(sLeftRight[0]);
                int iRight = Int32.Parse(sLeftRight[1]);
                Phrase lTgtPhrase = new Phrase();

                // Each op shares lSrcSent and gets the current context. No end-of-sentence op is
                // added here; the ops are taken exactly as written.
                String[] sEachWord = sTgtParts[1].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (String s in sEachWord)
                {
                    lTgtPhrase.Add(Int32.Parse(s));
                }

                // add this operation to the stack
                this.m_ops.Add(new TransOp(iLeft, iRight, lSrcSent, lTgtPhrase, currCont));

                // next context to use
                currCont = currCont.Shift(lTgtPhrase, fh);
            }


        }

        /// <summary>
        /// Removes spaces and brackets around the string
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static string TrimBracketsAndSpaces(string s)
        {
            // Skips leading spaces and '[' and trailing spaces and ']'; " [a b ==> c] " gives "a b
            // ==> c".
            char[] c = s.ToCharArray();
            int i = 0;
            while (c[i] == ' ' || c[i] == '[') ++i;
            int j = c.Length - 1;
            while (c[j] == ' ' || c[j] == ']') --j;
            return s.Substring(i, j - i + 1);
        }

        /// <summary>
        /// Populates this object with data from a string in Moses's alignment format
        /// </summary>
        /// <param name="sLine"> the input string in alignment format</param>
        /// <param name="fh"> the feature handler whose vocabulary is used to read the data</param>
        public void ReadFromAlign(String sLine, IFeatureHandler fh)
        {
            // Input such as "[a b ==> x], [c ==> y z]" splits on commas into source/target string
            // pairs, and each chunk needs a "==>". Commas act only as separators, so a phrase
            // cannot contain one.
            List<Pair<string,string>> liSeenPhrases = new List<Pair<string,string>>();
            
            foreach(string os in sLine.Split(','))
            {
                string[] sp = TrimBracketsAndSpaces(os).Split(new string[] { "==>" }, StringSplitOptions.None);
                liSeenPhrases.Add(new Pair<string,string>(sp[0].Trim(), sp[1].Trim()));
            }

            this.ReadFromAlign(liSeenPhrases, fh);
            return;
        }

        public void ReadFromAlign(List<Pair<string,string>> seenPhrases, IFeatureHandler fh)
        {
            // Joins all source phrases with spaces and tokenizes them as the whole source
            // sentence, so the spans assigned below line up with it.
            StringBuilder src = new StringBuilder();
            bool first = true;
            foreach (var p in seenPhrases)
            {
                if (first) first = false;
                else src.Append(" ");
                src.Append(p.First);
            }

            int[] iSrcSent = VocabUtils.TokenizeToArray(src.ToString(), fh.SymbolVoc);
            SourceSequence sSrcSent = new SourceSequence(iSrcSent);
            int i = 0;
            Context currCont = new Context(fh.TgtGramSize, fh.BeginOfSentence);            
            foreach (var p in seenPhrases)
            {
                Phrase srcPhrase = new Phrase(p.First, fh.SymbolVoc);
                Phrase tgtPhrase = new Phrase(p.Second, fh.SymbolVoc);
                // Spans are assigned monotonically: with source phrases "a b" and "c", the first
                // op covers 0..1 and the second 2..2, and i moves to the index after each span.
                int iRight = i + srcPhrase.Count - 1;

                TransOp trop = new TransOp(i, iRight, sSrcSent, tgtPhrase, currCont);
                // add this operation to the stack
                this.m_ops.Add(trop);
                i = iRight + 1;

                // next context to use
                currCont = currCont.Shift(tgtPhrase, fh);
            }

            // A final op with no span that emits only the end-of-sentence token, in the context
            // left after all preceding target phrases.
            m_ops.Add(new TransOp(sSrcSent, Phrase.SingleToken(fh.EndOfSentence), currCont));
        }

        /// <summary>
        /// Finds the longest phrase length used in this derivation
        /// </summary>
        /// <returns></returns>
        public int LongestPhrase()
        {
            // Returns the longest phrase on either side; ops with a 2-word source and a 3-word
            // target give 3.
            int iLongestPhraseLength = 0;
            foreach (TransOp transOp in m_ops)
            {
                if (transOp.SourcePhrase.Count > iLongestPhraseLength)
                {
                    iLongestPhraseLength = transOp.SourcePhrase.Count;
                }
                if (transOp.TargetPhrase.Count > iLongestPhraseLength)
                {
                    iLongestPhraseLength = transOp.TargetPhrase.Count;
                }
            }

            return iLongestPhraseLength;
        }

        /// <summary>
        /// Finds the longest source phrase length used in this derivation
        /// </summary>
        /// <returns></returns>
        public int LongestSrcPhrase()
        {
            int iLongestPhraseLength = 0;
            foreach (TransOp transOp in m_ops)
            {
                if (transOp.SourcePhrase.Count > iLongestPhraseLength)
                {
                    iLongestPhraseLength = transOp.SourcePhrase.Count;
                }
            }

            return iLongestPhraseLength;
        }

        public void Invert(IFeatureHandler fh)
        {
            // Swaps the two sides: the concatenated output becomes the new source sentence and
            // each old source phrase becomes a target. No-ops are dropped in both passes, so spans
            // and the new sentence stay aligned. Ops a b->x and c->y z give a new source [x,y,z]
            // with ops 0..0->[a,b] and 1..2->[c].
            int i = 0;
            List<TransOp> lop = new List<TransOp>();

            Context tgtContext = new Context(fh.TgtGramSize, fh.BeginOfSentence);
            
            List<int> lTgtSent = new List<int>();
            foreach (TransOp transOp in m_ops)
            {
                if (transOp.IsNoOp()) continue;
                foreach (int j in transOp.TargetPhrase)
                {
                    lTgtSent.Add(j);
                }
            }

            int[] iTgtSent = lTgtSent.ToArray();
            SourceSequence srcSent = new SourceSequence(iTgtSent);
            
            foreach (TransOp transOp in m_ops)
            {
                if (transOp.IsNoOp()) continue;

                Phrase src = transOp.TargetPhrase;
                Phrase tgt = transOp.SourcePhrase;

                int right = i + src.Count - 1;
                TransOp trop = new TransOp(i, right, srcSent, tgt, tgtContext);
                lop.Add(trop);

                i = right + 1;
                tgtContext = tgtContext.Shift(tgt, fh);
            }

            // The context used here is the one that followed the new targets from the
            // begin-of-sentence symbol.
            lop.Add(new TransOp(srcSent, Phrase.SingleToken(fh.EndOfSentence), tgtContext));

            this.m_ops = lop;
        }

        public void SimpleAlignMe(IFeatureHandler fh)
        {
            // The current source and output are read before the ops are replaced, so the
            // derivation must already hold at least one op.
            SourceSequence srcSent = SourceSent();
            IList<int> tgtSent = this.Output();

            Context currCont = new Context(fh.TgtGramSize, fh.BeginOfSentence);

            List<TransOp> lop = new List<TransOp>();
            int i = 0;
            // Aligns the longest common prefix one token to one token, where SymEq counts equal
            // ids, or symbols equal after umlaut folding, as a match.
            for (; i < srcSent.Count && i < tgtSent.Count && SymEq(srcSent[i], tgtSent[i], fh); ++i)
            {
                Phrase src = Phrase.SingleToken(tgtSent[i]);
                TransOp trop = new TransOp(i, i, srcSent, src, currCont);
                
                lop.Add(trop); 

                // next context to use
                currCont = currCont.Shift(src, fh);

            }

            // Whatever is left on either side goes into one op spanning from i to the last source
            // index. Source [a,b,c] with output [a,b,x,y] gives 0..0->[a], 1..1->[b], 2..2->[x,y],
            // then the end-of-sentence op.
            if (i < srcSent.Count || i < tgtSent.Count)
            {
                Phrase trg = new Phrase(i, tgtSent.Count - 1, tgtSent);
                lop.Add(new TransOp(i, srcSent.Count - 1, srcSent, trg, currCont));

                // next context to use
                currCont = currCont.Shift(trg, fh);
            }

            lop.Add(new TransOp(srcSent, Phrase.SingleToken(fh.EndOfSentence), currCont));

            this.m_ops = lop;
        }

        public void MakeInfiniteHistory(IFeatureHandler fh)
        {
            // Builds one context from the begin-of-sentence symbol plus the targets of every op
            // but the last, using AddRange instead of Shift. Only the last op gets it; earlier ops
            // keep their contexts.
            Context cont = new Context(fh.TgtGramSize, fh.BeginOfSentence);

            for (int i = 0; i < m_ops.Count - 1; ++i)
            {
                cont.AddRange(m_ops[i].TargetPhrase);
            }

            m_ops[m_ops.Count - 1].Context = cont;
        }

        private bool SymEq(int i1, int i2, IFeatureHandler fh)
        {
            // Identical ids match without a vocabulary lookup.
            if (i1 == i2) return true;

            string s1 = fh.SymbolVoc[i1];
            string s2 = fh.SymbolVoc[i2];

            return Normalize(s1) == Normalize(s2);
        }

        private string Normalize(string s)
        {
            // Folds lowercase ä, ü, ö and uppercase Ä, Ü, Ö to their base vowels. Only a whole
            // symbol equal to one of these letters changes, so a longer symbol containing one is
            // returned unchanged.
            if (s == "ä") return "a";
            if (s == "Ä") return "A";
            if (s == "ü") return "u";
            if (s == "ö") return "o";
            if (s == "Ü") return "U";
            if (s == "Ö") return "O";

            return s;
        }

        public IEnumerable<TransOp> ExpandedOps(int iMaxOpsInComp)
        {
            if (iMaxOpsInComp < 1)
                throw new Exception("Cannot request fewer than 1 operation in a composition.");

            // Trailing no-ops are left out of the windows.
            int iNumOps = m_ops.Count;
            while (m_ops[iNumOps - 1].IsNoOp())
                --iNumOps;
            // For each start op, yields windows of 1 up to iMaxOpsInComp consecutive ops. A single
            // op is yielded as is; a longer window becomes one op from the first op's Left to the
            // last op's Right, with the target phrases joined, in the first op's context. Three
            // ops with a limit of 2 give windows [0], [0,1], [1], [1,2], [2].
            for (int iFirst = 0; iFirst < iNumOps; ++iFirst)
            {
                for (int iLast = iFirst; iLast < Math.Min(iFirst + iMaxOpsInComp, iNumOps); ++iLast)
                {
                    if (iFirst == iLast)
                        yield return m_ops[iFirst];
                    else
                    {
                        Phrase p = new Phrase();
                        for (int i = iFirst; i <= iLast; ++i)
                            p.AddRange(m_ops[i].TargetPhrase);
                        yield return new TransOp(m_ops[iFirst].Left, m_ops[iLast].Right, m_ops[iFirst].SourceSent, p, m_ops[iFirst].Context);
                    }
                }
            }
        }

        public int CompareTo(Derivation other)
        {
            // Negated so that sorting puts higher-scoring derivations first.
            return -1 * Score().CompareTo(other.Score());
        }

        public bool Equals(Derivation other)
        {
            // Equal only when both hold the same number of ops and each pair at the same position
            // is Equals.
            if (m_ops.Count != other.m_ops.Count)
                return false;
            for (int i = 0; i < m_ops.Count; ++i)
                if (!m_ops[i].Equals(other.m_ops[i]))
                    return false;
            return true;
        }

        public static IEnumerable<TransOp> MTU_Stream(IList<Derivation> lDerivs)
        {
            // Flattens the ops of all derivations in list order.
            foreach (Derivation deriv in lDerivs)
            {
                foreach (TransOp op in deriv.Ops())
                {
                    yield return op;
                }
            }
        }

        public static IEnumerable<TransOp> ExpandedTU_Stream(IList<Derivation> lDerivs, int iMaxNumOpsInComp)
        {
            // Each derivation is windowed separately by ExpandedOps, so no window crosses two
            // derivations.
            foreach (Derivation deriv in lDerivs)
            {
                foreach (TransOp op in deriv.ExpandedOps(iMaxNumOpsInComp))
                {
                    yield return op;
                }
            }
        }
    }
}
