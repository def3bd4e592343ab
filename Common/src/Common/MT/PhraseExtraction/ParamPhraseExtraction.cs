using System;

namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// Settings of phrase table building: count discounting and the columns of the tables.
    /// </summary>
    [Serializable]
    public class ParamPhraseExtraction
    {
        /// <summary>
        /// Defaults to None, so counts stay undiscounted unless a discounting type is set.
        /// </summary>
        public PhraseDiscountingType DiscountType = PhraseDiscountingType.None;
        /// <summary>Subtracted from each count by AbsoluteDiscount.</summary>
        public double AbsoluteDiscount = 0.5;
        /// <summary>Counts above this are not Good-Turing discounted.</summary>
        public int DiscountLimit = 10;
        /// <summary>Counts of counts are kept apart for each phrase length.</summary>
        public bool LengthBasedDiscount;
        /// <summary>Count files have a column of part-of-speech n-grams before the counts.</summary>
        public bool UseSyntaxNGram;
        /// <summary>Phrase tables have two translation length probabilities after the four channels.</summary>
        public bool UseTranslationLengthFeature;
    }
}
