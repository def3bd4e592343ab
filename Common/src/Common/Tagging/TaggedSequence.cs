/*
 * Parses one space-separated line of word|tag tokens into two parallel lists, with the words in a
 * TokenSequence and the tags in TagSequence, so index i of each refers to the same token; "dog|NN"
 * gives word dog and tag NN.
 */
using System;
using System.Collections.Generic;

namespace Common.Tagging
{
    public class TaggedSequence
    {
        public TokenSequence TokenSequence;
        public List<String> TagSequence;
        public TaggedSequence(string s)
        {
            List<string> lsWords = new List<string>();
            TagSequence = new List<string>();
            foreach (string sToken in s.Split(' '))
            {
                if (sToken.Length == 0)
                    continue;
                string[] rgsParts = sToken.Split('|');
                lsWords.Add(rgsParts[0]);
                TagSequence.Add(rgsParts[1]);
            }
            TokenSequence = new TokenSequence(lsWords);
        }
    }
}
