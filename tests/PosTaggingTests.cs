/*
 * Checks English part-of-speech tagging at three levels. The host's POS_Tags analysis gives one
 * Penn-style tag list per sentence. The sentence service turns those tags into coarse PartOfSpeech
 * values on each word. A tagger trained from scratch on a tiny corpus is also checked. The first
 * two tests read models from the shared ModelDir, while the third builds its own model in a
 * temporary folder and deletes the folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common.Tagging;
using LearningTools.Nlp;
using LearningTools.Nlp.GrammarService;
using Microsoft.Research.Nlp;
using Xunit;
using static TestFiles;

public class PosTaggingTests
{
    [Fact]
    public void PosTagsGivesOneTagPerTokenOfEachSentence()
    {
        var bag = HostFactory.CreateHost(ModelDir).CreateAnalysis("en",
            "The teacher reads a good book. Small children play in the green park.");

        // The analysis comes back serialized, so it is read as a list of sentences, each holding
        // its tags in token order.
        var tags = StringSerialization.Deserialize<List<List<string>>>(bag.Demand(new AnalysisName("POS_Tags")));

        Assert.Equal(new[] { "DT", "NN", "VBZ", "DT", "JJ", "NN", "." }, tags[0]);
        Assert.Equal(new[] { "JJ", "NNS", "VBP", "IN", "DT", "JJ", "NN", "." }, tags[1]);
        Assert.Equal(2, tags.Count);
    }

    [Fact]
    public async Task SentenceServiceGivesWordsTheirPartsOfSpeech()
    {
        const string text = "The students write short stories in the classroom. They like the new teacher.";
        var service = new DorrovikSplatSentenceService();
        service.Initialize(Languages.EnglishUnitedStates, ModelDir);

        List<SentenceInText> sentences = await service.ExtractSentencesAsync(Languages.EnglishUnitedStates, text);

        // Determiners and the closing period have no coarse class here and map to Unknown, so the
        // nine tokens give nine entries.
        Assert.Equal(
            new[]
            {
                PartOfSpeech.Unknown, PartOfSpeech.Noun, PartOfSpeech.Verb, PartOfSpeech.Adjective, PartOfSpeech.Noun,
                PartOfSpeech.Preposition, PartOfSpeech.Unknown, PartOfSpeech.Noun, PartOfSpeech.Unknown,
            },
            sentences[0].Words.Select(w => w.PartOfSpeech).ToArray());
        // The filter spans both sentences and keeps only nouns, so the pronoun They is left out.
        Assert.Equal(new[] { "students", "stories", "classroom", "teacher" },
            sentences.FilterWordsByRole(PartOfSpeech.Noun).Select(w => w.RawToken));
    }

    [Fact]
    public void TrainWritesAModelThatTagsSequences()
    {
        string dir = Path.Combine(Path.GetTempPath(), "PosTaggingTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string corpus = Path.Combine(dir, "corpus.txt");
            // Each line is one sentence of space-separated word|tag pairs.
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
            // Training must not leave its intermediate featurized file beside the corpus.
            Assert.False(File.Exists(corpus + ".featurized"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
