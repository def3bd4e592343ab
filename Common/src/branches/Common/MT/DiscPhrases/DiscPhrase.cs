/*
 * Holds one discontinuous phrase pair read from a " ||| "-separated line. The source and target
 * fields are tokenized into vocabulary ids, the third field becomes a float array, and the two
 * scores start at zero and are printed by ToString.
 */
using System;

using Common.Text;
using Common.Collections;
using Common.LinearAlgebra;
using Common.MT.PhraseExtraction;
using Common.MT.WordAlignment;
using Common.Utils;

namespace Common.MT.DiscPhrases
{
    public class DiscPhrase
    {
        public string Source;
        public string Target;
        public string Alignment;
        public int Denominator;

        /// <summary>
        /// ToString uses this instead of the vocabulary passed to the constructor, so it must be
        /// set before phrases are printed.
        /// </summary>
        public static IVocab s_vocab;
        public float[] Probs; // In one order or another, not important
        public int ID;

        public float ExactScore;
        public float EstimatedScore;

        public int[] SourceWords;
        public int[] TargetWords;

        public DiscPhrase(string s, IVocab v)
        {
            string[] Items = s.Split(new string[] { " ||| " }, StringSplitOptions.None);
            // Exactly three fields are required; any other count throws.
            if (Items.Length != 3) throw new Exception("Failed to parse discontinous phrase: " + s);

            SourceWords = VocabUtils.TokenizeToArray(Items[0], v);
            TargetWords = VocabUtils.TokenizeToArray(Items[1], v);

            // The field is split on single spaces, so a doubled or trailing space yields an empty
            // item and float.Parse throws.
            string[] ItemsAligns = Items[2].Split(' ');
            Probs = new float[ItemsAligns.Length];
            for (int i = 0; i < ItemsAligns.Length; i++) Probs[i] = float.Parse(ItemsAligns[i]);

            ExactScore = 0.0f;
            EstimatedScore = 0.0f;
        }

        public override string ToString()
        {
            return string.Format("{0} ||| {1} ||| {2}+{3}",
                 VocabUtils.Untokenize(this.SourceWords, s_vocab), VocabUtils.Untokenize(this.TargetWords, s_vocab),
                 this.ExactScore, this.EstimatedScore);
        }
    }
}
