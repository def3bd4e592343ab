/*
 * Runs the Named_Entities_Wiki analysis over English text and compares each sentence's chunks
 * (label, offset, length and the text they cover) with the expected ones. A sentence without
 * entities comes back as one O chunk per word. Training on the corpus must reproduce the shipped
 * model's feature lines in the same order, with their weights equal to six decimals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.MachineLearning.SemiMarkovConditionalRandomField;
using Microsoft.Research.Nlp;
using Xunit;
using static TestFiles;

// Named_Entities_Wiki: Common's semi-Markov CRF tagger (SemiCRFNER) with the model of models/en/NamedEntitiesWiki,
// trained from models/corpora/en_ner_wiki.txt.
public class WikiNamedEntitiesTests
{
    // the chunks of each sentence, as "label offset length text"
    static List<string[]> Chunks(string text)
    {
        var bag = HostFactory.CreateHost(ModelDir).CreateAnalysis("en", text);
        var sentences = StringSerialization.Deserialize<Tokenization>(bag.Demand(new AnalysisName("Named_Entities_Wiki")));
        // NormalizedToken holds the label; Offset and Len index the input text, so Substring gives
        // the chunk's own text.
        return sentences.Select(s => s.Tokens.Select(c => $"{c.NormalizedToken} {c.Offset} {c.Len} {text.Substring(c.Offset, c.Len)}").ToArray()).ToList();
    }

    [Fact]
    public void FindsPersonsOrganizationsPlacesAndDatesAtTheirOffsets()
    {
        const string text = "Angela Merkel visited Microsoft in Seattle on May 4, 2016. Carlos Chen flew to Berlin on Friday.";
        var chunks = Chunks(text);

        // Each period ends a sentence, so there are two.
        Assert.Equal(2, chunks.Count);
        // A chunk can span spaces and commas: "May 4, 2016" is one DATE chunk of 11 characters at
        // offset 46.
        Assert.Equal(new[] { "PER 0 13 Angela Merkel", "O 14 7 visited", "ORG 22 9 Microsoft", "O 32 2 in", "GPE 35 7 Seattle",
            "O 43 2 on", "DATE 46 11 May 4, 2016", "O 57 1 ." }, chunks[0]);
        // Carlos Chen is in neither dictionary: his words' classes make him a person
        Assert.Equal(new[] { "PER 59 11 Carlos Chen", "GPE 79 6 Berlin", "DATE 89 6 Friday" }, chunks[1].Where(c => !c.StartsWith("O ")));
    }

    [Fact]
    public void ASentenceWithoutEntitiesIsAChunkOfOForEachWord()
    {
        const string text = "The students read a long book in class.";
        var chunks = Assert.Single(Chunks(text));

        // Splitting into at most four parts keeps the chunk text whole even if it holds spaces.
        Assert.Equal(new[] { "The", "students", "read", "a", "long", "book", "in", "class", "." }, chunks.Select(c => c.Split(new[] { ' ' }, 4)[3]));
        Assert.All(chunks, c => Assert.StartsWith("O ", c));
    }

    [Fact]
    public void TrainingOnTheCorpusGivesTheShippedModel()
    {
        // BASEPATH is static, so this value holds for every later use in the same process.
        SemiCRFNER.BASEPATH = Path.Combine(ModelDir, "en", "NamedEntitiesWiki");
        // A new name for each run keeps runs from writing the same file.
        string model = Path.Combine(Path.GetTempPath(), "semicrf" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            new SemiCRFNER(null, "en").Train(Path.Combine(ModelDir, "corpora", "en_ner_wiki.txt"), model);
            string[] trained = File.ReadAllLines(model);
            string[] shipped = File.ReadAllLines(Path.Combine(SemiCRFNER.BASEPATH, "en", "model.txt"));

            // the same features in the same order, with the same weights
            Assert.Equal(shipped.Select(l => l.Split('\t')[0]), trained.Select(l => l.Split('\t')[0]));
            for (int i = 0; i < shipped.Length; i++)
            {
                // Lines without a tab carry no weight and are compared by their first field only.
                if (shipped[i].Contains("\t"))
                    Assert.Equal(double.Parse(shipped[i].Split('\t')[1]), double.Parse(trained[i].Split('\t')[1]), 6);
            }
        }
        finally
        {
            // The trained model is deleted even when an assertion fails.
            File.Delete(model);
        }
    }
}
