/*
 * Holds one mention found in a parse tree: its document position, sentence, syntactic flags,
 * agreement features, head and node in the tree, and the ids of its apposition or
 * predicate-nominal partners.
 */
using System.Collections.Generic;

namespace Common
{
    namespace CoReference
    {
        public class NP
        {
            public int id;
            /// <summary>
            /// Offset, Length, appositionTo and PrednomTo use -1 for unset; the resolver treats
            /// only appositionTo and PrednomTo values of zero or more as links to other mentions.
            /// </summary>
            public int offset = -1;
            public int Length = -1;
            public int sentId;
            public Number Nbr;
            public Person Prs;
            public Gender Gdr;
            public Animate Anim = Animate.nonanim;
            public bool isSubj;
            public bool isPoss;
            public bool isCoord;
            public string npString;
            public int appositionTo = -1;
            public int PrednomTo = -1;           // predicative nominal that this NP is predicated of
            public Common.Parsing.ParseTree.Terminal head;
            public Common.Parsing.ParseTree.Nonterminal node;
            public bool isPro;

            public List<string> names = new List<string>();
            public List<string> titles = new List<string>();
        }


    }
}
