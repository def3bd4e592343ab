using System.Collections.Generic;

namespace Microsoft.Research.Nlp
{
    /// <summary>
    /// The mentions of one entity in a text, in order.
    /// </summary>
    public class CoReferenceChain : List<CoReferenceChain.CoReferenceNode>
    {
        public class CoReferenceNode
        {
            /// <summary>The first token of the mention, counted from the start of its sentence.</summary>
            public int StartTokenOffset { get; set; }
            /// <summary>
            /// The number of tokens in the mention, counted from StartTokenOffset.
            /// </summary>
            public int LengthInTokens { get; set; }
            /// <summary>The sentence of the mention, from 0.</summary>
            public int Sentence { get; set; }
        }
    }
}
