/*
 * Precomputes per-position values of a parsed sentence for the labeler's features. These are
 * hashed word, POS tag and two- and three-character prefixes and suffixes, plus, from the tree,
 * each node's nearest sibling on either side and its number of dependents. Position i stands for
 * token i - 1 of the Sentence. Position 0 is the root, so its word values stay 0, and every array
 * has Parents.Length entries.
 */
namespace Common.DependencyParsing.DependencyLabeling
{
    public class PreppedSentence
    {
        public Sentence S;
        public int[] Parents;
        public int[] Word, POS, Pre2, Pre3, Suf2, Suf3;
        public int[] LeftSibling, RightSibling, ModCount;
        public PreppedSentence(Sentence s, int[] parents)
        {
            S = s;
            Parents = parents;
            var len = Parents.Length;
            Word = new int[len]; POS = new int[len];
            Pre2 = new int[len]; Pre3 = new int[len];
            Suf2 = new int[len]; Suf3 = new int[len];

            LeftSibling = new int[len];
            RightSibling = new int[len];
            ModCount = new int[len];

            var lastChild = new int[len];
            for (int i = 0; i < len; i++)
                LeftSibling[i] = RightSibling[i] = lastChild[i] = -1;

            // Visiting positions in increasing order makes lastChild[par] the nearest earlier
            // dependent of the same head, so siblings are linked left to right. Example: parents
            // {-1,0,1,1,1} gives ModCount[1] = 3, LeftSibling[3] = 2 and RightSibling[2] = 3.
            for (int i = 0; i < len; i++)
            {
                if (i != 0)
                {
                    var tok = s[i - 1];
                    Word[i] = Hash(tok.Word);
                    POS[i] = Hash(tok.PartOfSpeech);
                    // Words of two characters or fewer hash whole; the three-character cases below
                    // follow the same rule.
                    Pre2[i] = Hash(tok.Word.Length > 2 ? tok.Word.Substring(0, 2) : tok.Word);
                    Pre3[i] = Hash(tok.Word.Length > 3 ? tok.Word.Substring(0, 3) : tok.Word);
                    Suf2[i] = Hash(tok.Word.Length > 2 ? tok.Word.Substring(tok.Word.Length - 2) : tok.Word);
                    Suf3[i] = Hash(tok.Word.Length > 3 ? tok.Word.Substring(tok.Word.Length - 3) : tok.Word);
                }
                var par = Parents[i];
                if (par != -1)
                {
                    ModCount[par] += 1;
                    var sc = lastChild[par];
                    if (sc != -1)
                    {
                        LeftSibling[i] = sc;
                        RightSibling[sc] = i;
                    }
                    lastChild[par] = i;
                }
            }
        }

        #region Hash
        /// <summary>
        /// Adds each character and mixes it with shifts and xors in unsigned arithmetic that wraps
        /// on overflow, then applies a final mix. The empty string gives 0.
        /// </summary>
        private int Hash(string s)
        {
            uint h = 0;
            for (int i = 0; i < s.Length; i++)
            {
                h += s[i];
                h += (h << 10);
                h ^= (h >> 6);
            }
            h += (h << 3);
            h ^= (h >> 11);
            h += (h << 15);
            return (int)h;
        }
        #endregion
    }
}
