using System.Collections.Generic;

namespace Microsoft.Research.Nlp
{
    /// <summary>
    /// The dependency tree of a sentence: its words in order, each with the position of its head.
    /// </summary>
    public class DependencyTree : List<DependencyTree.DependencyNode>
    {
        /// <summary>
        /// Parent numbers words from 1, so Parent 1 names the node at list index 0.
        /// </summary>
        public class DependencyNode
        {
            public string Word { get; set; }
            public string Tag { get; set; }
            /// <summary>The head's place in the sentence, from 1; 0 for the root word.</summary>
            public int Parent { get; set; }
        }
    }
}
