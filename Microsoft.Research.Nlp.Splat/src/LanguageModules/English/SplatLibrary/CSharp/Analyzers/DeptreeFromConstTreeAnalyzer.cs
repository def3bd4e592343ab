/*
 * Converts each Penn Treebank constituency tree from the bag into a dependency tree. Each tree
 * string is parsed, its heads are marked by the shared Collins head finder, and it is turned into
 * a DepTree. Its nodes are then copied into a serializable DependencyTree, and the list is
 * provided under this analyzer's name.
 */
using Common.Parsing;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace Microsoft.Research.Nlp.Analyzers
{
    internal class DeptreeFromConstTreeAnalyzer : IAnalyzer
    {
        static readonly AnalysisName name = new AnalysisName("Dependency_Tree", "PennTreebank3", "ConvertFromConstTree");
        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            public IEnumerable<Tuple<string, AnalysisName>> Analyses { get { yield return Tuple.Create("en", name); } }
            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new DeptreeFromConstTreeAnalyzer();
            }
        }

        public IEnumerable<string> Languages { get { yield return "en"; } }

        /// <summary>
        /// One head finder instance is reused for every tree in every call.
        /// </summary>
        public CollinsHeads m_headFinder = new CollinsHeads();

        public IEnumerable<AnalysisName> Name { get { yield return name; } }


        public void Analyze(IAnalysisBag b)
        {
            var constTrees = StringSerialization.Deserialize<List<string>>(b.Demand(new AnalysisName("Constituency_Tree", "PennTreebank3")));
            var depTrees = new List<DependencyTree>();
            foreach (string s in constTrees)
            {
                var tree = new ParseTree(s);
                // Heads are marked on the parsed tree before DepTree is built from that same tree.
                m_headFinder.IdentifyHeads(tree);
                var depTree = new DepTree(tree);

                var depTree2 = new DependencyTree();
                // Nodes keep DepTree order, and each carries its POS tag, its parent index and its
                // token.
                depTree2.AddRange(from n in depTree.Nodes select new DependencyTree.DependencyNode() { Tag = n.POS, Parent = n.parentIndex, Word = n.token });
                depTrees.Add(depTree2);
            }
            // The output list has one dependency tree per input constituency tree, in the same
            // order.
            b.Provide( name, StringSerialization.Serialize(depTrees));
        }
    }
}
