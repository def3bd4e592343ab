// Makes en_dependency.conll, the CoNLL-X corpus of the dependency parser, from dependency_patterns.txt and SplitMerge.mrg.
// Run from the root of the repository after the build:
//   csharp -r:Common/bin/Debug/Common.dll models/corpora/make_dependency_corpus.cs < /dev/null
// 13 rounds over the patterns (each @NAME filled with the next word of its list), then the treebank's trees.
// Heads: CollinsHeads and DepTree. Labels, in the way of Penn2Malt, from the phrase a word attaches in:
// ROOT, P (punctuation), SBJ (a clause's noun phrase before its head), OBJ, PRD (an adjective phrase of a verb),
// VC (a verb phrase under a verb), SUB (a clause under its subordinator), VMOD, NMOD, PMOD, AMOD, else DEP.
using System.IO;
using Common.Parsing;
using Common.DependencyParsing;

var lists = new Dictionary<string, string[]>();
var next = new Dictionary<string, int>();
var patterns = new List<string>();
foreach (var line in File.ReadLines("models/corpora/dependency_patterns.txt"))
{
    // "@NAME" lines hold a word list keyed with its "@", and pattern lines start with "("; all
    // other lines are ignored.
    if (line.StartsWith("@")) { var f = line.Split(' '); lists[f[0]] = f.Skip(1).ToArray(); next[f[0]] = 0; }
    else if (line.StartsWith("(")) patterns.Add(line);
}
var trees = new List<string>();
for (int round = 0; round < 13; round++)
    foreach (var p in patterns)
        trees.Add(string.Join(" ", p.Split(' ').Select(t =>
        {
            // Closing parentheses stay on the replacement, e.g. "@N))" becomes the next word plus
            // "))".
            string slot = t.TrimEnd(')');
            if (!lists.ContainsKey(slot)) return t;
            // Each list's counter runs across all patterns and rounds, cycling through its words.
            string w = lists[slot][next[slot]++ % lists[slot].Length];
            return w + t.Substring(slot.Length);
        })));
trees.AddRange(File.ReadLines("models/corpora/SplitMerge.mrg").Where(l => l.Trim().Length > 0));

static class Penn2Malt
{
    static readonly HashSet<string> s_punct = new HashSet<string> { ".", ",", ":", "``", "''", "-LRB-", "-RRB-" };

    /// <summary>The label of the head word of nt's child i, attached in nt.</summary>
    static string Label(ParseTree.Nonterminal nt, int i)
    {
        string c = nt.Children[i].Label;
        if (nt.Children[i] is ParseTree.Terminal && s_punct.Contains(c)) return "P";
        switch (nt.Label)
        {
            case "S": case "SQ": case "SINV": return c == "NP" && i < nt.HeadPosition ? "SBJ" : "VMOD";
            case "VP": return c == "NP" ? "OBJ" : c == "VP" ? "VC" : c == "ADJP" ? "PRD" : "VMOD";
            case "SBAR": return c == "S" ? "SUB" : "VMOD";
            case "NP": case "NX": case "QP": case "NAC": case "WHNP": return "NMOD";
            case "PP": case "WHPP": return "PMOD";
            case "ADJP": case "ADVP": case "WHADJP": case "WHADVP": return "AMOD";
            default: return "DEP";
        }
    }

    /// <summary>The head word of n (from 1; words before n: pos); labels the words attached below n.</summary>
    public static int HeadOf(ParseTree.Node n, string[] labels, ref int pos)
    {
        // Terminals are numbered left to right from 1; a child whose head equals the head child's
        // head is not labeled, so no word labels itself.
        if (n is ParseTree.Terminal) return ++pos;
        var nt = (ParseTree.Nonterminal)n;
        var heads = new List<int>();
        foreach (var c in nt.Children) heads.Add(HeadOf(c, labels, ref pos));
        for (int i = 0; i < heads.Count; i++)
            if (i != nt.HeadPosition && heads[i] != heads[nt.HeadPosition])
                labels[heads[i]] = Label(nt, i);
        return heads[nt.HeadPosition];
    }
}

var heads = new CollinsHeads();
using (var w = new StreamWriter("models/corpora/en_dependency.conll"))
    foreach (var s in trees)
    {
        // IdentifyHeads must run before HeadOf, which reads HeadPosition.
        var tree = new ParseTree(s);
        var first = tree.Terminals.First();
        first.Lex = char.ToUpperInvariant(first.Lex[0]) + first.Lex.Substring(1);
        heads.IdentifyHeads(tree);
        var sp = Sentence.FromTree(tree);
        // Index 0 stands for no word; the words use 1 to n.
        var labels = new string[sp.First.Count + 1];
        labels[0] = "x";
        int pos = 0;
        // HeadOf never labels the tree's own head, so it gets ROOT here.
        labels[Penn2Malt.HeadOf(tree.Root, labels, ref pos)] = "ROOT";
        foreach (var l in ConllSerializer.ConllLinesFromSentence(sp.First, sp.Second, labels))
            w.WriteLine(l);
    }
Console.WriteLine("{0} sentences", trees.Count);
