using System.Collections.Generic;

namespace Microsoft.Research.Nlp
{
    /// <summary>
    /// The sentences of an input and their tokens, with character offsets into the input.
    /// </summary>
    public class Tokenization : List<Tokenization.Sentence>
    {
        public class Sentence
        {
            /// <summary>
            /// Offset and Len count characters of the input, so Substring(Offset, Len) is the
            /// sentence text.
            /// </summary>
            public int Offset { get; set; }
            public int Len { get; set; }
            public List<TokenInfo> Tokens { get; set; } = new List<TokenInfo>();
        }

        public class TokenInfo
        {
            /// <summary>
            /// The named entity analyzers store the entity label here.
            /// </summary>
            public string NormalizedToken { get; set; }
            public string RawToken { get; set; }
            public int Offset { get; set; }
            /// <summary>
            /// Example: "cat" at Offset 4 has Len 3 and ends before character 7.
            /// </summary>
            public int Len { get; set; }
        }
    }
}
