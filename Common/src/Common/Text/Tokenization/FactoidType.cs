namespace Microsoft.MT.Common.Tokenization
{
    /// <summary>
    /// The kind of factoid a token stands for: none for a plain word, xmltag for an inline tag such as &lt;a0&gt;.
    /// </summary>
    public enum FactoidType
    {
        /// <summary>
        /// IsAFactoid tests against none, so every other member counts as a factoid.
        /// </summary>
        none,
        xmltag,
    }
}
