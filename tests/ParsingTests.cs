using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.DependencyParsing;
using Common.IO;
using Common.Parsing;
using Common.Parsing.SplitMerge;
using Microsoft.Research.Nlp;
using Xunit;
using static TestFiles;

// Common's parsing, dependency parsing and coreference, and the Splat analyses over them:
// Dependency_Tree, Triples, Labeled_Dependency_Tree, CoRef and Semantic_Roles.
public class ParsingTests
{
    static readonly string CoarseGrammar = Path.Combine(ModelDir, "en", "SplitMergeParser", "SplitMerge.1.grammar");
    const string TwoSentences = "The dog chased the cat. The teacher gave the students a book.";

    static T Demand<T>(IAnalysisBag bag, string analysis)
    {
        return StringSerialization.Deserialize<T>(bag.Demand(new AnalysisName(analysis)));
    }

    static List<Tuple<Sentence, int[], string[]>> Corpus()
    {
        return ConllSerializer.SentencesFromConllStream(File.ReadLines(Path.Combine(ModelDir, "corpora", "en_dependency.conll"))).ToList();
    }

    [Fact]
    public void DependencyTreesTriplesAndLabeledParsesThroughTheHost()
    {
        var bag = HostFactory.CreateHost(ModelDir).CreateAnalysis("en", TwoSentences);

        var trees = Demand<List<DependencyTree>>(bag, "Dependency_Tree");
        Assert.Equal(new[] { 2, 3, 0, 5, 3, 3 }, trees[0].Select(n => n.Parent));
        Assert.Equal(new[] { 2, 3, 0, 5, 3, 7, 3, 3 }, trees[1].Select(n => n.Parent));
        Assert.Equal("gave/VBD", string.Join("", trees[1].Where(n => n.Parent == 0).Select(n => n.Word + "/" + n.Tag)));

        // a verb with one subject and one object gives a triple; two objects give none
        Assert.Equal("[[\"chased(dog, cat)\"],[]]", bag.Demand(new AnalysisName("Triples")));

        var conll = Demand<string>(bag, "Labeled_Dependency_Tree").Split('\n').Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList();
        Assert.Equal("The dog chased the cat . The teacher gave the students a book .", string.Join(" ", conll.Select(f => f[1])));
        Assert.Equal(new[] { "2 NMOD", "3 SBJ", "0 ROOT", "5 NMOD", "3 OBJ", "3 P", "2 NMOD", "3 SBJ", "0 ROOT", "5 NMOD", "3 OBJ", "7 NMOD", "3 OBJ", "3 P" },
            conll.Select(f => f[6] + " " + f[7]));
    }

    [Fact]
    public void CoreferenceAndSemanticRolesThroughTheHost()
    {
        var host = HostFactory.CreateHost(ModelDir);

        // she is Mary; the dog of the next sentence is a chain of its own, its offset counted in its sentence
        var chains = Demand<List<CoReferenceChain>>(host.CreateAnalysis("en", "Mary said she was tired. The dog slept."), "CoRef");
        Assert.Equal(new[] { "0:0+1 0:2+1", "1:0+2" },
            chains.Select(c => string.Join(" ", c.Select(n => n.Sentence + ":" + n.StartTokenOffset + "+" + n.LengthInTokens))));

        var bag = host.CreateAnalysis("en", TwoSentences);
        Assert.Equal("[[\"2-2/chased[ARG0=0-1/The_dog, ARG1=3-4/the_cat]\"],[\"2-2/gave[ARG0=0-1/The_teacher, ARG1=3-4/the_students]\"]]",
            bag.Demand(new AnalysisName("Semantic_Roles")));
        Assert.Equal("[[1.0],[1.0]]", bag.Demand(new AnalysisName("Semantic_Roles_Scores")));
    }

    [Fact]
    public void TrainedParserParsesAHeldOutSentenceAndKeepsItsModel()
    {
        var corpus = Corpus();
        var heldOut = corpus[530];
        Assert.DoesNotContain(corpus.Take(300), s => s.Item1.Select(t => t.Word).SequenceEqual(heldOut.Item1.Select(t => t.Word)));
        var parser = LabeledDependencyParser.Train(corpus.Take(300).ToList());

        var parse = parser.Parse(heldOut.Item1);
        // She smiled when she saw the dog .
        Assert.Equal(new[] { -1, 2, 0, 2, 5, 3, 7, 5, 2 }, parse.Item1);
        Assert.Equal(heldOut.Item3.Skip(1), parse.Item2.Skip(1));
        var accuracy = new DepAccuracy();
        accuracy.Add(heldOut.Item2, parse.Item1, (a, b) => a == b);
        Assert.Equal(new[] { 1, 1, 8, 8 }, new[] { accuracy.Sentences, accuracy.ExactMatch, accuracy.Tokens, accuracy.TokenMatch });

        // raw text through the treebank tokenizer and a tagger
        var tags = heldOut.Item1.ToDictionary(t => t.Word, t => t.PartOfSpeech);
        var raw = parser.Parse("She smiled when she saw the dog.", words => words.Select(w => tags[w]).ToArray());
        Assert.Equal(parse.Item1, raw.Item2);

        string model = Path.GetTempFileName();
        parser.Save(model);
        var loaded = new LabeledDependencyParser(model).Parse(heldOut.Item1);
        Assert.Equal(parse.Item1, loaded.Item1);
        Assert.Equal(parse.Item2, loaded.Item2);
        File.Delete(model);
    }

    [Fact]
    public void ConllLinesAccuracyAndModelFormat()
    {
        // sentences end at a blank line or at the end of the lines; written back they are the same lines
        var lines = new[] { "1\tDogs\t_\t_\tNNS\t_\t2\tSBJ\t_\t_", "2\tbark\t_\t_\tVBP\t_\t0\tROOT\t_\t_", "", "1\tGo\t_\t_\tVB\t_\t0\tROOT\t_\t_" };
        var sentences = ConllSerializer.SentencesFromConllStream(lines).ToList();
        Assert.Equal(2, sentences.Count);
        Assert.Equal(new[] { -1, 2, 0 }, sentences[0].Item2);
        Assert.Equal(new[] { "x", "SBJ", "ROOT" }, sentences[0].Item3);
        Assert.Equal(lines.Take(3), ConllSerializer.ConllLinesFromSentence(sentences[0].Item1, sentences[0].Item2, sentences[0].Item3));
        Assert.Equal("1\tGo\t_\t_\tVB\t_\t0\t_\t_\t_", ConllSerializer.ConllLinesFromSentence(sentences[1].Item1, sentences[1].Item2).First());
        // a blank line before the first sentence, and two between sentences
        Assert.Equal(2, ConllSerializer.SentencesFromConllStream(new[] { "" }.Concat(lines.Take(3)).Concat(lines.Skip(2))).Count());

        // one head of four wrong, then the punctuation left out
        var accuracy = new DepAccuracy();
        accuracy.Add(new[] { -1, 2, 0, 2, 2 }, new[] { -1, 2, 0, 4, 2 }, (a, b) => a == b);
        accuracy.Add(new[] { -1, 2, 0, 2, 2 }, new[] { -1, 2, 0, 2, 3 }, (a, b) => a == b, new[] { false, false, false, true });
        Assert.Equal(new[] { 2, 1, 7, 6 }, new[] { accuracy.Sentences, accuracy.ExactMatch, accuracy.Tokens, accuracy.TokenMatch });
        Assert.Contains("DepAccuracy   :          6", accuracy.ToString());
        Assert.Throws<ArgumentException>(() => accuracy.Add(new[] { -1, 0 }, new[] { -1, 0, 1 }, (a, b) => a == b));

        string other = Path.GetTempFileName();
        using (var sb = new SerializationBuffer(other, FileAccess.Write))
            sb.WriteString("DependencyLabeler_v1");
        Assert.Equal("bad file format", Assert.Throws<Exception>(() => new LabeledDependencyParser(other)).Message);
        File.Delete(other);
    }

    [Fact]
    public void HeadsOfATreeGiveItsDependencyTree()
    {
        var tree = new ParseTree("(TOP (S (NP (DT The) (JJ old) (NN man)) (VP (VBD gave) (NP (PRP her)) (NP (DT a) (NN book)) (PP (IN on) (NP (NNP Monday)))) (. .)))");
        Assert.Contains("heads have not been annotated", Assert.Throws<Exception>(() => new DepTree(tree)).Message);

        new CollinsHeads().IdentifyHeads(tree);
        // S by its verb phrase, the noun phrase by its last noun, the verb phrase by its verb, PP by its preposition
        Assert.Equal(new[] { 0, 1, 2, 0, 0, 1, 0, 0 }, tree.Nonterminals.Select(n => n.HeadPosition));
        var deps = new DepTree(tree);
        Assert.Equal(new[] { 3, 3, 4, 0, 4, 7, 4, 4, 8, 4 }, deps.Nodes.Select(n => n.parentIndex));
        Assert.Equal("gave", Assert.Single(deps.Root.children).token);
        Assert.Equal(new[] { 1, 10 }, new[] { deps.Root.children[0].left, deps.Root.children[0].right });

        var sentence = Sentence.FromTree(tree);
        Assert.Equal("VBD", sentence.First[3].PartOfSpeech);
        Assert.Equal(new[] { -1, 3, 3, 4, 0, 4, 7, 4, 4, 8, 4 }, sentence.Second);
    }

    [Fact]
    public void SplitMergeGrammarParsesScoresAndLogsItsMerges()
    {
        var grammar = new MLEGrammar(CoarseGrammar, false);
        Func<string, int[]> words = s => s.Split(' ').Select(w => grammar.Vocab[w]).ToArray();
        var tree = new AstarParser(grammar).Parse(words("The dog chased the cat ."));
        tree.CollapsePreTerminals();
        tree.UnLeftBinarize();
        Assert.Equal("(TOP (S (NP (DT The) (NN dog)) (VP (VBD chased) (NP (DT the) (NN cat))) (. .)))", tree.ToString());
        Assert.Null(new AstarParser(grammar).Parse(words(". .")).Root);
        // a preterminal production added last may bring a new nonterminal: its list of unaries is there, empty
        var vocab = new Common.Text.Vocab();
        var standard = new StandardGrammar(vocab, vocab["TOP"]);
        standard.AddPreterminalProduction(new Production(0, vocab["NN"], vocab["dog"], -1, 0, true));
        standard.FinishGrammar();
        Assert.Empty(standard.UnaryProductions(vocab["NN"]));

        // the feature grammar of the MLE grammar's features scores each binary production as the MLE grammar does
        string features = Path.GetTempFileName();
        new ProductionFeatures(grammar).Write(features);
        var featureGrammar = new FeatureGrammar(CoarseGrammar, features);
        int np = featureGrammar.Vocab["G_NP"];
        var scored = featureGrammar.BinaryProductionsFromLeft(np, 0, 2, new List<int>()).ToDictionary(p => p.Print(featureGrammar.Vocab), p => p.Weight);
        var mle = grammar.BinaryProductionsFromLeft(grammar.Vocab["G_NP"]).ToDictionary(p => p.Print(grammar.Vocab), p => p.Weight);
        Assert.Equal(mle.Keys.OrderBy(k => k), scored.Keys.OrderBy(k => k));
        Assert.All(mle, kv => Assert.Equal(kv.Value, scored[kv.Key], 9));
        // and each preterminal production of a word it has seen often
        Func<IBinaryGrammar, string, double> determiner = (g, word) =>
            g.PreterminalProductions(g.Vocab[word], 0, 1, new List<int>()).Single(p => g.Vocab[p.ParentLabel] == "G_DT").Weight;
        Assert.All(new[] { "the", "The" }, word => Assert.Equal(determiner(grammar, word), determiner(featureGrammar, word), 9));
        Assert.Throws<NotImplementedException>(() => featureGrammar.UnaryProductions(np));
        File.Delete(features);

        // the log of a split-merge round: NP kept both halves of its split, PRP and TO were merged back
        string log = Path.GetTempFileName();
        File.WriteAllLines(log, new[] { ">> Start  [Merging ]", " == Merging G_PRP[0] ==", " == Merging G_TO[0] ==", ">> Finish [Merging ]" });
        var merges = new MergeLog(grammar, log);
        Assert.Equal(2, merges.NumCycles);
        Func<int, string, int> substates = (cycle, symbol) => merges.GetRecord(cycle).States.Single(s => s.State == grammar.Vocab[symbol]).NumSubStates;
        Assert.Equal(new[] { 1, 2, 1, 1, 1 }, new[] { substates(0, "G_NP"), substates(1, "G_NP"), substates(1, "G_PRP"), substates(1, "G_TO"), substates(1, "G_TOP") });
        File.Delete(log);
    }
}
