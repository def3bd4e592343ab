using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LearningTools.Nlp;
using LearningTools.Nlp.GrammarService;
using Microsoft.Research.Nlp;
using Xunit;
using static TestFiles;

// The Chunker and AMR analyses, whose native libraries are the stand-ins of stubs/NativeAnalyses built beside the tests.
public class NativeAnalysesTests
{
    const string Text = "The little cat sat on the warm mat. Anna's friend reads this book!";

    // a model folder holding en/<folder>/<file> with the given lines
    static string NewModelDir(string folder, string file, params string[] lines)
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(dir, "en", folder));
        // A null file makes only the folder, for a model folder whose file is absent.
        if (file != null) File.WriteAllLines(Path.Combine(dir, "en", folder, file), lines);
        return dir;
    }

    [Fact]
    public void ChunksEachSentenceIntoNounVerbAndPrepositionalPhrases()
    {
        var bag = HostFactory.CreateHost(ModelDir).CreateAnalysis("en", Text);

        var chunks = StringSerialization.Deserialize<List<string>>(bag.Demand(new AnalysisName("Chunker")));

        // the treebank tokens (Anna 's) with the tags of models/en/Chunker/word-tags.txt, unknown words by their shape
        Assert.Equal(new[] {
            "[NP The/DT little/JJ cat/NN] [VP sat/VBD] [PP on/IN] [NP the/DT warm/JJ mat/NN] ./.",
            "[NP Anna/NNP 's/POS friend/NN] [VP reads/VBZ] [NP this/DT book/NN] !/!" }, chunks);
    }

    [Fact]
    public void AmrAndNlpwinTokensForEachSentence()
    {
        var bag = HostFactory.CreateHost(ModelDir).CreateAnalysis("en", Text);

        var amrs = StringSerialization.Deserialize<List<string>>(bag.Demand(new AnalysisName("AMR")));
        var tokens = StringSerialization.Deserialize<Tokenization>(bag.Demand(new AnalysisName("Tokens", "NLPWIN")));

        Assert.Equal(new[] {
            "(s / sentence :op1 \"The\" :op2 \"little\" :op3 \"cat\" :op4 \"sat\" :op5 \"on\" :op6 \"the\" :op7 \"warm\" :op8 \"mat\")",
            "(s / sentence :op1 \"Anna's\" :op2 \"friend\" :op3 \"reads\" :op4 \"this\" :op5 \"book\")" }, amrs);
        // These are the sentence starts in the input text; the second sentence begins at Anna.
        Assert.Equal(new[] { 0, Text.IndexOf("Anna") }, tokens.Select(s => s.Offset));
        Assert.Equal(new[] { "Anna's", "friend", "reads", "this", "book", "!" }, tokens[1].Tokens.Select(t => t.RawToken));
        foreach (var token in tokens.SelectMany(s => s.Tokens))
        {
            // Each token's offset and length must cut its raw text exactly out of the input, so
            // offsets count characters of the original string.
            Assert.Equal(Text.Substring(token.Offset, token.Len), token.RawToken);
        }
    }

    [Fact]
    public async Task TokensStillComeFromTheTreebankTokenizer()
    {
        var host = HostFactory.CreateHost(ModelDir);
        Assert.Contains("AMR/LDC2014T12/NlpwinLfConversion", host.Analyzers("en"));
        Assert.Contains("Chunker/SpecializedChunks/ChunkerC++", host.Analyzers("en"));
        var bag = host.CreateAnalysis("en", Text);
        bag.Demand(new AnalysisName("AMR"));

        // the AMR analyzer also gives Tokens/NLPWIN (Anna's); a request for Tokens, in this bag or another, still goes to the treebank tokenizer
        foreach (var tokensBag in new[] { bag, host.CreateAnalysis("en", Text) })
        {
            var tokens = StringSerialization.Deserialize<Tokenization>(tokensBag.Demand(new AnalysisName("Tokens")));
            Assert.Equal(new[] { "Anna", "'s", "friend", "reads", "this", "book", "!" }, tokens[1].Tokens.Select(t => t.RawToken));
        }

        // The grammar service's sentences use the same treebank tokens and split Anna 's.
        var service = new DorrovikSplatSentenceService();
        service.Initialize(Languages.EnglishUnitedStates, ModelDir);
        List<SentenceInText> sentences = await service.ExtractSentencesAsync(Languages.EnglishUnitedStates, Text);
        Assert.Equal(new[] { "Anna", "'s", "friend", "reads", "this", "book", "!" }, sentences[1].Words.Select(w => w.RawToken));
    }

    [Fact]
    public void ChunkerWithoutItsWordListGivesNoChunks()
    {
        // Init fails (the analyzer does not look), then every sentence fails and keeps its place with no chunks
        string dir = NewModelDir("Chunker", null);
        var bag = HostFactory.CreateHost(dir).CreateAnalysis("en", Text);

        // One empty string for each sentence keeps the results lined up with the sentences by
        // index.
        Assert.Equal(new[] { "", "" }, StringSerialization.Deserialize<List<string>>(bag.Demand(new AnalysisName("Chunker"))));
    }

    [Fact]
    public void AmrFailsWithoutItsFolderCommandsOrParser()
    {
        var noFolder = HostFactory.CreateHost(NewModelDir("Other", null)).CreateAnalysis("en", Text);
        // With no NlpwinAmr folder the analysis throws DirectoryNotFoundException.
        Assert.Throws<DirectoryNotFoundException>(() => noFolder.Demand(new AnalysisName("AMR")));

        var noCommands = HostFactory.CreateHost(NewModelDir("NlpwinAmr", null)).CreateAnalysis("en", Text);
        // With the folder present but no amr.cmn it throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => noCommands.Demand(new AnalysisName("AMR")));

        // comment lines are skipped; a command NLPWin does not know stops the analyzer
        var badCommand = HostFactory.CreateHost(NewModelDir("NlpwinAmr", "amr.cmn", "// set amr on", "set tokens on", "set parse on"));
        var e = Assert.Throws<Exception>(() => badCommand.CreateAnalysis("en", Text).Demand(new AnalysisName("AMR")));
        // The message quotes the failing command in full.
        Assert.Equal("Failed to initialize nlpwin: unknown command: set parse on", e.Message);

        // there is no German NLPWin: LoadLibrary finds no nlpdeu.dll
        string german = NewModelDir("NlpwinAmr", "amr.cmn");
        // The same command file moved under de, so the language is the only difference.
        Directory.Move(Path.Combine(german, "en"), Path.Combine(german, "de"));
        e = Assert.Throws<Exception>(() => HostFactory.CreateHost(german).CreateAnalysis("de", "Es regnet.").Demand(new AnalysisName("AMR")));
        Assert.StartsWith("Failed to load nlpdeu.dll from directory ", e.Message);
    }

    [Fact]
    public void AmrCommandsChooseWhatNlpwinWrites()
    {
        // without "set amr on" each sentence has an empty AMR; blank text has no sentence
        var host = HostFactory.CreateHost(NewModelDir("NlpwinAmr", "amr.cmn", "set tokens on"));

        Assert.Equal(new[] { "", "" }, StringSerialization.Deserialize<List<string>>(host.CreateAnalysis("en", Text).Demand(new AnalysisName("AMR"))));
        // Whitespace-only text gives an empty list, not a list holding one empty AMR.
        Assert.Empty(StringSerialization.Deserialize<List<string>>(host.CreateAnalysis("en", " \n ").Demand(new AnalysisName("AMR"))));
    }
}
