// Stand-in for the SemanticRoleLabeler library (a PropBank role labeler) that the Semantic_Roles analysis
// (SemanticRolesAnalyzer) calls and that can't be had. Not a trained labeler but a few rules over the
// constituency tree: the main verb of each verb phrase is a predicate, the noun phrase before that verb phrase
// in its clause is ARG0, and the first noun phrase or clause after the verb in the verb phrase is ARG1.
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Parsing;
using Common.Text;

namespace SemanticRoleLabeler
{
    /// <summary>A role of a proposition: Pred, ARG0 or ARG1, over the tokens Min to Max.</summary>
    public class Argument
    {
        public string Label;
        public Range<int> Tokens;
    }

    /// <summary>A predicate and its arguments; Score is the share of Pred, ARG0 and ARG1 that were found.</summary>
    public class Proposition
    {
        public double Score;
        public List<Argument> Arguments = new List<Argument>();
    }

    public class SemanticRoleLabeler
    {
        /// <param name="dir">The labeler's model folder; the rules read nothing from it.</param>
        /// <param name="verbose">Not used.</param>
        public SemanticRoleLabeler(string dir, bool verbose)
        {
        }

        /// <summary>
        /// The propositions of a sentence from its Penn Treebank tree, in the order of their verb phrases;
        /// token positions count the tree's words, which must be the sentence's tokens.
        /// </summary>
        public List<Proposition> PropositionsFromTree(string input, string tree, List<TreebankToker.TokenInfo> toks)
        {
            var pt = new ParseTree(tree);
            var position = new Dictionary<ParseTree.Node, int>();
            foreach (var t in pt.Terminals)
                position[t] = position.Count;
            if (position.Count != toks.Count)
                throw new ArgumentException(string.Format("The tree has {0} words and the sentence {1} tokens", position.Count, toks.Count));
            var parent = new Dictionary<ParseTree.Node, ParseTree.Nonterminal>();
            foreach (var nt in pt.Nonterminals)
                foreach (var c in nt.Children)
                    parent[c] = nt;

            var props = new List<Proposition>();
            foreach (var vp in pt.Nonterminals.Where(n => n.Label == "VP"))
            {
                int v = vp.Children.FindIndex(c => c is ParseTree.Terminal && c.Label.StartsWith("VB"));
                // an auxiliary (a verb followed by a verb phrase) is not a predicate: the verb below is
                if (v < 0 || vp.Children.Skip(v + 1).Any(c => c.Label == "VP"))
                    continue;
                var prop = new Proposition();
                prop.Arguments.Add(Role("Pred", vp.Children[v], position));

                ParseTree.Node below = vp;
                ParseTree.Nonterminal clause;
                while (parent.TryGetValue(below, out clause) && clause.Label == "VP")
                    below = clause;
                var subject = clause == null ? null : clause.Children.TakeWhile(c => c != below).LastOrDefault(c => c.Label == "NP");
                if (subject != null)
                    prop.Arguments.Add(Role("ARG0", subject, position));

                var obj = vp.Children.Skip(v + 1).FirstOrDefault(c => c.Label == "NP" || c.Label == "S" || c.Label == "SBAR");
                if (obj != null)
                    prop.Arguments.Add(Role("ARG1", obj, position));

                prop.Score = prop.Arguments.Count / 3.0;
                props.Add(prop);
            }
            return props;
        }

        private static Argument Role(string label, ParseTree.Node n, Dictionary<ParseTree.Node, int> position)
        {
            var words = Words(n).Select(t => position[t]).ToList();
            return new Argument { Label = label, Tokens = new Range<int>(words.First(), words.Last()) };
        }

        private static IEnumerable<ParseTree.Node> Words(ParseTree.Node n)
        {
            return n is ParseTree.Terminal ? new[] { n } : n.Children.SelectMany(Words);
        }
    }
}
