/*
 * Turns English dependency parses into simple predicate(subject, object) strings. For each
 * sentence, BuildTree links the words into an ordered tree and Group wraps each word in a
 * NodeGroup. CleanGroups then merges neighbouring groups, such as an auxiliary with its verb or a
 * noun compound, and GatherTriples reads triples off the merged groups. The steps must run in that
 * order, since triples are built from merged group words. Coarsify reduces Penn Treebank tags to a
 * few classes that both the merging and the extraction test.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace Microsoft.Research.Nlp.Analyzers
{
    public class TriplesFromDeptreeAnalyzer : IAnalyzer
    {
        private static readonly AnalysisName name = new AnalysisName("Triples", "SimpleTriples", "ExtractFromDeptree");
        public IEnumerable<string> Languages { get { yield return "en"; } }
        public IEnumerable<AnalysisName> Name { get { yield return name; } }



        public void Analyze(IAnalysisBag b)
        {
            // One list of triple strings is produced per tree, in input order, so the output lines
            // up index by index with the deserialized trees. An empty tree list gives an empty
            // outer list.
            var deptreeList = StringSerialization.Deserialize<List<DependencyTree>>(b.Demand(new AnalysisName("Dependency_Tree", "PennTreebank3")));
            var allExtractedTermples = new List<List<string>>();
            for (var i = 0; i< deptreeList.Count; i++)
            {
                var tree = BuildTree(deptreeList[i]);
                var groed = Group(tree);
                CleanGroups(groed);
                var triples = new List<string>();
                GatherTriples(groed, triples);
                allExtractedTermples.Add(triples);
            }


            b.Provide(name, StringSerialization.Serialize(allExtractedTermples));
        }

        private void PrintTree(LNode n, int depth, Direction d)
        {
            foreach (var child in n.LeftChildren)
            {
                PrintTree(child, depth + 1, TriplesFromDeptreeAnalyzer.Direction.Left);
            }
            for (var i = 0; i < depth; i++) { Console.Write("  "); }
            Console.Write((d == Direction.Left) ? "/" : "\\");
            Console.WriteLine(n.Word + " : " + n.Tag);
            foreach (var child in n.RightChildren)
            {
                PrintTree(child, depth + 1, TriplesFromDeptreeAnalyzer.Direction.Right);
            }
        }

        private void PrintGroups(NodeGroup g, int depth, Direction d)
        {
            foreach (var child in g.Pre)
            {
                PrintGroups(child, depth + 1, Direction.Left);
            }
            for (var i = 0; i < depth; i++) { Console.Write("  "); }
            Console.Write((d == TriplesFromDeptreeAnalyzer.Direction.Left) ? "/" : "\\");
            Console.WriteLine(g.Words);
            foreach (var child in g.Post)
            {
                PrintGroups(child, depth + 1, Direction.Right);
            }
        }

        private void GatherTriples(NodeGroup g, List<string> l)
        {
            // A group counts as a predicate when any of its nodes coarsens to Verb, so a merged
            // 'will_go' qualifies through either word. Subjects and objects are the noun-headed
            // groups on the left and right. A triple is added only when there is exactly one of
            // each, so 'John saw Mary' gives 'saw(John, Mary)'.
            if (g.Nodes.Select(n => Coarsify(n.Tag)).Count(t => t == CoarseTag.Verb) > 0)
            {
                var subj = from n in g.Pre where Coarsify(n.Head.Tag) == CoarseTag.Noun select n;
                var objs = from n in g.Post where Coarsify(n.Head.Tag) == CoarseTag.Noun select n;
                if (subj.Count() == 1 && objs.Count() == 1)
                {
                    l.Add(String.Format("{0}({1}, {2})", g.Words, subj.First().Words, objs.First().Words));
                }
            }
            // The recursion visits every group, left side before right, whether or not this group
            // produced a triple, so nested clauses add their triples after the parent's.
            foreach (var child in g.Pre)
            {
                GatherTriples(child, l);
            }
            foreach (var child in g.Post)
            {
                GatherTriples(child, l);
            }
        }

        public class LNode
        {
            /// <summary>
            /// Position of the word in the dependency list, starting at 0.
            /// </summary>
            public int Index;
            public string Word;
            public string Tag;
            /// <summary>
            /// Dependents that come before this word in the sentence, in input order. RightChildren
            /// holds the dependents that come after it.
            /// </summary>
            public List<LNode> LeftChildren = new List<LNode>();
            public List<LNode> RightChildren = new List<LNode>();
        }

        public class NodeGroup
        {
            /// <summary>
            /// The word whose tag decides merging in KeepTogether and the noun test in
            /// GatherTriples. It does not change when other groups' nodes are merged in.
            /// </summary>
            public LNode Head;
            /// <summary>
            /// Words in sentence order. CleanGroups prepends left merges and appends right merges
            /// to keep that order.
            /// </summary>
            public List<LNode> Nodes;
            public string Words { get { return String.Join("_", (from n in Nodes select n.Word).ToArray()); } }
            /// <summary>
            /// Unmerged child groups built from the head's left dependents. Post holds the groups
            /// built from its right dependents.
            /// </summary>
            public List<NodeGroup> Pre = new List<NodeGroup>();
            public List<NodeGroup> Post = new List<NodeGroup>();

        }


        public static LNode BuildTree(DependencyTree deps)
        {
            var ns = new List<LNode>();
            foreach (var dep in deps)
                ns.Add(new LNode { Word = dep.Word, Tag = dep.Tag, Index = ns.Count });
            LNode root = null;
            int ind = -1;
            foreach (var p in Common.Utils.PairEnum.E(ns, deps))
            {
                ind++;
                // Parent is 1-based and 0 marks the root, so pInd is the parent's 0-based position
                // and -1 means root. ind counts passes from 0. A parent before the child makes the
                // child a right child; otherwise it is a left child. For 'John saw Mary' with
                // parents 2, 0, 2, John becomes a left child of saw, saw becomes the root and Mary
                // a right child.
                var pInd = p.Second.Parent - 1;
                if (pInd == -1)
                    root = p.First;
                else if (pInd < ind)
                    ns[pInd].RightChildren.Add(p.First);
                else
                    ns[pInd].LeftChildren.Add(p.First);
            }
            // Stays null if no entry has Parent 0.
            return root;
        }


        private void CleanGroups(NodeGroup g)
        {

            // Children are cleaned first, so each child group is already merged before this group
            // decides whether to absorb it.
            foreach (var child in g.Pre)
            {
                CleanGroups(child);
            }
            foreach (var child in g.Post)
            {
                CleanGroups(child);
            }
            //Merge Pre nodes into this Group
            while (g.Pre.Count > 0)
            {
                // Merging works outward from the nearest left group, the last one in Pre. It stops
                // at a group that still has Post children, or when KeepTogether refuses. The
                // absorbed group's own Pre groups are appended to Pre, so they are tried next.
                var ind = g.Pre.Count - 1;
                var p = g.Pre[ind];
                if (p.Post.Count > 0 || !KeepTogether(g.Head, Direction.Left, p.Head))
                    break;
                g.Nodes.InsertRange(0, p.Nodes);
                g.Pre.RemoveAt(ind);
                g.Pre.AddRange(p.Pre);
            }
            while (g.Post.Count > 0)
            {
                // The right side mirrors this: it takes the nearest group, Post[0], and puts that
                // group's Post groups in front. If Post[0] has any Pre children, the whole method
                // returns at once, not just this loop.
                var ind = 0;
                var p = g.Post[ind];
                if (p.Pre.Count > 0)
                    return;
                if (!KeepTogether(g.Head, Direction.Right, p.Head))
                    break;
                g.Nodes.AddRange(p.Nodes);
                g.Post.RemoveAt(0);
                g.Post.InsertRange(0, p.Post);
            }

        }


        private NodeGroup Group(LNode n)
        {
            // Each word starts as its own group, with itself as Head and only node. Child groups
            // keep the left/right split and order of the LNode tree.
            var g = new NodeGroup();
            g.Head = n;
            g.Nodes = new List<LNode>();
            g.Nodes.Add(n);
            foreach (var child in n.LeftChildren)
            {
                g.Pre.Add(Group(child));
            }
            foreach (var child in n.RightChildren)
            {
                g.Post.Add(Group(child));
            }
            return g;
        }

        private bool KeepTogether(LNode n, Direction direction, LNode c)
        {
            // A verb joins a verb ('will' MD plus 'go' VB gives 'will_go') or an adverb dependent.
            // 'to' joins a verb on either side; the raw TO tag is tested because Coarsify maps it
            // to Preposition. Noun joins noun only for a left dependent, so 'ice cream' becomes
            // 'ice_cream'.
            if (Coarsify(n.Tag) == CoarseTag.Verb && Coarsify(c.Tag) == CoarseTag.Verb)
                return true;
            if (Coarsify(n.Tag) == CoarseTag.Verb && Coarsify(c.Tag) == CoarseTag.Adverb)
                return true;
            if (n.Tag == "TO" && Coarsify(c.Tag) == CoarseTag.Verb)
                return true;
            if (c.Tag == "TO" && Coarsify(n.Tag) == CoarseTag.Verb)
                return true;
            if (direction == Direction.Left && Coarsify(n.Tag) == CoarseTag.Noun && Coarsify(c.Tag) == CoarseTag.Noun)
                return true;
            return false;
        }

        private enum Direction { Left, Right };
        private enum CoarseTag { Conjunction, Number, Article, Other, Preposition, Adjective, Noun, Verb, Adverb }

        private CoarseTag Coarsify(string tag)
        {
            // Unlisted tags, including punctuation, fall to Other. The modal MD counts as Verb,
            // and the pronouns PRP and WP count as Noun, so they can join verb groups or stand as
            // subjects and objects.
            switch (tag)
            {
                case "CC":
                    return CoarseTag.Conjunction;
                case "CD":
                    return CoarseTag.Number;
                case "DT":
                    return CoarseTag.Article;
                case "EX":
                    return CoarseTag.Article;
                case "FW":
                    return CoarseTag.Other;
                case "IN":
                    return CoarseTag.Preposition;
                case "JJ":
                    return CoarseTag.Adjective;
                case "JJR":
                    return CoarseTag.Adjective;
                case "JJS":
                    return CoarseTag.Adjective;
                case "LS":
                    return CoarseTag.Other;
                case "MD":
                    return CoarseTag.Verb;
                case "NN":
                    return CoarseTag.Noun;
                case "NNS":
                    return CoarseTag.Noun;
                case "NNP":
                    return CoarseTag.Noun;
                case "NNPS":
                    return CoarseTag.Noun;
                case "PDT":
                    return CoarseTag.Article;
                case "POS":
                    return CoarseTag.Preposition;
                case "PRP":
                    return CoarseTag.Noun;
                case "PRP$":
                    return CoarseTag.Article;
                case "RB":
                    return CoarseTag.Adverb;
                case "RBR":
                    return CoarseTag.Adverb;
                case "RBS":
                    return CoarseTag.Adverb;
                case "RP":
                    return CoarseTag.Adverb;
                case "SYM":
                    return CoarseTag.Other;
                case "TO":
                    return CoarseTag.Preposition;
                case "UH":
                    return CoarseTag.Other;
                case "VB":
                    return CoarseTag.Verb;
                case "VBD":
                    return CoarseTag.Verb;
                case "VBG":
                    return CoarseTag.Verb;
                case "VBN":
                    return CoarseTag.Verb;
                case "VBP":
                    return CoarseTag.Verb;
                case "VBZ":
                    return CoarseTag.Verb;
                case "WDT":
                    return CoarseTag.Article;
                case "WP":
                    return CoarseTag.Noun;
                case "WP$":
                    return CoarseTag.Article;
                case "WRB":
                    return CoarseTag.Adverb;
                default:
                    return CoarseTag.Other;
            }
        }
        

		/// <summary>
		/// Exported as an IAnalyzerFactory for MEF discovery. It offers this analysis for English
		/// only.
		/// </summary>
		[Export(typeof(IAnalyzerFactory))]
		class Factory : IAnalyzerFactory
		{
			public IEnumerable<Tuple<string, AnalysisName>> Analyses
			{
				get
				{
					yield return Tuple.Create<string, AnalysisName>("en", TriplesFromDeptreeAnalyzer.name);
				}
			}

			/// <summary>
			/// language and modelDir are not used. Each call returns a new analyzer, which holds no
			/// instance state.
			/// </summary>
			public IAnalyzer CreateAnalyzer(string language, string modelDir)
			{
				return new TriplesFromDeptreeAnalyzer();
			}
		}
	}
}
