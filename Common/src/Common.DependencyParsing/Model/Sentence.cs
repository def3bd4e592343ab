using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;
using Common.Parsing;

namespace Common.DependencyParsing
{
    /// <summary>
    /// A sentence with the ability to iterator through all the toknes comprising a sentence.
    /// </summary>
    public class Sentence : List<Sentence.Token>
    {
        public Sentence()  { }
        /// <summary>
        /// Convience methos for converting to a dependncy tree, and unlexicalizing it.
        /// </summary>
        public static Pair<Sentence, int[]> FromTree(ParseTree pt)
        {
            DepTree dt = new DepTree(pt);
            Sentence s = new Sentence();
            // Tokens follow dt.Nodes order, and each Index is copied from its node.
            s.AddRange(dt.Nodes.Select(n => new Token() { Index = n.Index, Word = n.token, PartOfSpeech = n.POS }));
            // parents is indexed by token position plus one. Slot 0 stands for the root and holds
            // -1.
            int[] parents = new int[s.Count + 1]; //ignore the ROOT entry.
            parents[0] = -1;
            for (int i = 0; i < dt.Nodes.Count; i++)
                parents[i + 1] = dt[i].parentIndex;
            return new Pair<Sentence, int[]>(s, parents);
        }
        /// <summary>
        /// A single word in the sentence.
        /// </summary>
        public class Token
        {
            public Range<int> TokenCharSpan; //the extent of this token in the original string.
            public int Index;
            public string Word;
            public string NormalizedWord;
            public List<Token> Pieces; //one word maybe multiple pieces each with its own POS. Must match taoken span.
            public string PartOfSpeech;
            public string GoldPartOfSpeech;  // the POS as labelled in teh corpus, normally not used.
            public string Lemma;
        }
        public string RawInput;
    }
}
