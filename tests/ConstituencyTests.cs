/*
 * Tests English constituency parsing against the models in ModelDir, in three ways. The analysis
 * host returns serialized trees and scores, one per sentence. The tree service finds subordinate
 * clauses as ranges into the caller's whole text and passes over sentences at or past the word
 * limit. A split-merge grammar is trained from a treebank copied into a temp folder and then
 * parses a new sentence.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common.IO;
using Common.Parsing.SplitMerge;
using LearningTools.Nlp;
using LearningTools.Nlp.GrammarService;
using Microsoft.Research.Nlp;
using Xunit;
using static TestFiles;

public class ConstituencyTests
{
    /// <summary>
    /// The "because" clause in this sentence yields the SBAR that the clause tests look for.
    /// </summary>
    const string Because = "The children stayed inside because it rained.";

    [Fact]
    public void ConstituencyTreeAndScoreForEachSentence()
    {
        var bag = HostFactory.CreateHost(ModelDir).CreateAnalysis("en", Because + " The dog slept.");

        var trees = StringSerialization.Deserialize<List<string>>(bag.Demand(new AnalysisName("Constituency_Tree")));
        var scores = StringSerialization.Deserialize<List<double>>(bag.Demand(new AnalysisName("Constituency_Tree_Score")));

        Assert.Equal(new[] {
            "(TOP (S (NP (DT The) (NNS children)) (VP (VBD stayed) (ADVP (RB inside)) (SBAR (IN because) (S (NP (PRP it)) (VP (VBD rained))))) (. .)))",
            "(TOP (S (NP (DT The) (NN dog)) (VP (VBD slept)) (. .)))" }, trees);
        Assert.Equal(2, scores.Count);
        // Each score must lie between -1 and a hair above zero; the 1e-9 allows for rounding.
        Assert.All(scores, s => Assert.InRange(s, -1.0, 1e-9));
    }

    [Fact]
    public async Task SubordinateClausesAreTextRangesOfTheWholeText()
    {
        // The offsets count from the start of the whole text, including the earlier sentences and
        // the blank line.
        string text = "It rained.\n\nThe dog slept. " + Because + " We stayed home.";
        var service = new DorrovikSplatConstituencyTreeService();
        service.Initialize(Languages.EnglishUnitedStates, ModelDir);

        List<TextRange> clauses = await service.ExtractSubordinateClausesAsync(Languages.EnglishUnitedStates, text);

        Assert.Equal(new[] { "because it rained" }, clauses.Select(c => text.Substring(c.StartIndex, c.Length)));
    }

    [Fact]
    public async Task SentenceOfTheWordLimitOrMoreIsNotParsed()
    {
        // 3 + 4 * 15 words and the period, ReadingComprehensionWordCountLimit (60) or more: a clause in a clause ...
        string longSentence = "The dog slept" + string.Concat(Enumerable.Repeat(" because the cat slept", 15)) + ".";
        string text = longSentence + " " + Because;
        var service = new DorrovikSplatConstituencyTreeService();
        service.Initialize(Languages.EnglishUnitedStates, ModelDir);

        List<TextRange> clauses = await service.ExtractSubordinateClausesAsync(Languages.EnglishUnitedStates, text);

        // The long sentence holds 63 words and is skipped; only the later sentence's clause is
        // found, located by LastIndexOf because the long one repeats "because".
        Assert.Equal(new[] { text.LastIndexOf("because") }, clauses.Select(c => c.StartIndex));
    }

    [Fact]
    public void GrammarTrainedFromTheTreebankParses()
    {
        string dir = Path.Combine(Path.GetTempPath(), "SplitMergeTraining" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.Copy(Path.Combine(ModelDir, "corpora", "SplitMerge.mrg"), Path.Combine(dir, "SplitMerge.mrg"));
        try
        {
            SplitMergeParser.ParserResult result;
            // The training and config names below are relative, so they are meant to resolve
            // inside dir while it is held.
            using (new DirectoryHold(dir))
            {
                SplitMergeParser.SplitMergeEM("SplitMerge.mrg", 2, 1);
                var config = new SplitGrammarConfig("SplitMerge.config");
                // Every word, the period included, must already be in the trained vocab, or the
                // lookup fails.
                int[] words = "The girl stayed home because she was sick .".Split(' ').Select(w => config.Coarse.Vocab[w]).ToArray();
                result = SplitMergeParser.Coarse2FineParse(new SplitMergeParser.ParserInput { Terminals = words, Config = config, Index = 0 });
            }

            Assert.Equal("(TOP (S (NP (DT The) (NN girl)) (VP (VBD stayed) (ADVP (RB home)) (SBAR (IN because) (S (NP (PRP she)) (VP (VBD was) (ADJP (JJ sick)))))) (. .)))",
                result.BestParse.ToString());
            // the packed forest's top spans the sentence, and no node is empty
            HyperGraph forest = result.PackedForest;
            // Nine tokens with the period: the top node spans 0 to 9, and Right > Left for every
            // node.
            Assert.Equal(new[] { 0, 9 }, new[] { forest.Nodes[forest.Top].Left, forest.Nodes[forest.Top].Right });
            Assert.All(forest.Nodes, n => Assert.True(n.Right > n.Left));
        }
        finally
        {
            // The logger's file name is cleared before dir and everything in it is deleted.
            Common.Utils.Logger.LogFileName = null;
            Directory.Delete(dir, true);
        }
    }
}
