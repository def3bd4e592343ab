namespace Microsoft.MT.Common.Tokenization
{
    /// <summary>
    /// The factoid types that stand for a class of tokens, and the word that names each class in text.
    /// </summary>
    public static class Factoid
    {
        public static bool IsAFactoid(FactoidType t)
        {
            return t != FactoidType.none;
        }

        /// <summary>The class word of the factoid type: "$" and its name, e.g. $xmltag.</summary>
        public static string FClassName(FactoidType t)
        {
            // For xmltag this gives "$xmltag". The enum member's name is the class word, so
            // renaming a member changes it.
            return "$" + t;
        }
    }
}
