namespace Common.MT.PhrasalDecoder
{
    /// <summary>
    /// Part-of-speech tags of the decoder hooks: the Penn Treebank tags (PRP$ is PRP1, WP$ is WP1, the punctuation
    /// tags are named), the classes of the tag configuration (PUNCT, PERSPRON, PRONDET), OOV and UNSET.
    /// </summary>
    public enum POSTYPE
    {
        /// <summary>
        /// UNSET comes first, so it is 0, the default of any unassigned field of this type.
        /// </summary>
        UNSET, OOV, PUNCT, PERSPRON, PRONDET,
        CC, CD, DT, EX, FW, IN, JJ, JJR, JJS, LS, MD, NN, NNS, NNP, NNPS, PDT, POS, PRP, PRP1, RB, RBR, RBS, RP,
        SYM, TO, UH, VB, VBD, VBG, VBN, VBP, VBZ, WDT, WP, WP1, WRB,
        DOLLAR, POUND, OQUOTE, CQUOTE, OPAREN, CPAREN, COMMA, DASH, PERIOD, COLON
    }
}
