using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Tagging;
using Microsoft.Research.Nlp;
using Xunit;

public class PosTaggingTests
{
    // models/ at the root of the repository (CodeBase: the test DLL where it was built, not its shadow copy)
    static readonly string ModelDir = Path.Combine(
        Path.GetDirectoryName(new Uri(typeof(PosTaggingTests).Assembly.CodeBase).LocalPath), "..", "..", "..", "models");

    [Fact]
    public void PosTagsGivesOneTagPerTokenOfEachSentence()
    {
        var bag = HostFactory.CreateHost(ModelDir).CreateAnalysis("en",
            "The teacher reads a good book. Small children play in the green park.");

        var tags = StringSerialization.Deserialize<List<List<string>>>(bag.Demand(new AnalysisName("POS_Tags")));

        Assert.Equal(new[] { "DT", "NN", "VBZ", "DT", "JJ", "NN", "." }, tags[0]);
        Assert.Equal(new[] { "JJ", "NNS", "VBP", "IN", "DT", "JJ", "NN", "." }, tags[1]);
        Assert.Equal(2, tags.Count);
    }

    [Fact]
    public void TrainWritesAModelThatTagsSequences()
    {
        string dir = Path.Combine(Path.GetTempPath(), "PosTaggingTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string corpus = Path.Combine(dir, "corpus.txt");
            File.WriteAllLines(corpus, new[]
            {
                "The|DT dog|NN runs|VBZ .|.",
                "A|DT cat|NN sleeps|VBZ .|.",
                "The|DT cats|NNS run|VBP .|.",
                "Dogs|NNS sleep|VBP .|.",
                "The|DT big|JJ dog|NN runs|VBZ .|.",
                "A|DT small|JJ cat|NN sleeps|VBZ .|.",
            });
            string model = Path.Combine(dir, "tagger_model.gz");

            CmmPosTagger.Train(corpus, 2, 1.0, 2, model, true);

            var tagger = new CmmPosTagger(model, true);
            Assert.Equal(new[] { "DT", "JJ", "NN", "VBZ", "." }, tagger.TagSequence(new[] { "The", "small", "dog", "sleeps", "." }));
            // "red" is not in the corpus: it gets one of the tags of rare words (JJ, NNS, VBP), chosen by its context
            Assert.Equal(new[] { "DT", "JJ", "NN", "VBZ", "." }, tagger.TagSequence(new[] { "A", "red", "cat", "runs", "." }));
            Assert.False(File.Exists(corpus + ".featurized"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
