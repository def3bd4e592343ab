namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// How phrase pair counts are discounted: not at all, by Good-Turing, by modified Good-Turing, or by a constant.
    /// </summary>
    public enum PhraseDiscountingType
    {
        None,
        GTDiscount,
        ModifiedGTDiscount,
        /// <summary>
        /// Subtracts the constant ParamPhraseExtraction.AbsoluteDiscount from each count.
        /// </summary>
        AbsoluteDiscount
    }
}
