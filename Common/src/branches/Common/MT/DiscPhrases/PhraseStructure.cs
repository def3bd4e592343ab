/*
 * Pairs a phrase's source positions with its target positions.
 */
using System.Collections.Generic;

namespace Common.MT.DiscPhrases
{
    public class PhraseStructure
    {
        public List<int> Tgt;
        public List<int> Src;
    }
}
