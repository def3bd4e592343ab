/*
 * Checks text utilities against small inputs with known answers: tokenizing and per-language
 * normalization, Unicode scripts and accents, edit distance, document retrieval, n-gram overlap,
 * query translation, dictionary files, and the Splat analyses and summarizer. Input files come
 * from NewFile, and analysis models come from ModelDir, both from TestFiles through the static
 * import.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.CorpusAnalysis;
using Common.Indexing;
using Common.Text;
using MachineTranslation.Dictionaries;
using Microsoft.Research.Nlp;
using Microsoft.Research.Nlp.Analyzers;
using Xunit;
using static TestFiles;

// Common's text and language resources, and the Splat analyses over them:
// ContentWords, Base Forms, Lemmas, Stemmer, and the summarizer.
public class TextResourcesTests
{

    [Fact]
    public void TokenizesEuroparlStyle()
    {
        const string text = "He said, \"It's 3.5 km away...\" Don't go (now)!";
        Assert.Equal("He said , \" It 's 3.5 km away ... \" Don 't go ( now ) !", new EuroparlToker("en", false).Tokenize(text));
        // Passing true drops the comma, quotes, parentheses and "!", but keeps "...", "'s" and
        // "'t" as tokens.
        Assert.Equal("He said It 's 3.5 km away ... Don 't go now", new EuroparlToker("en", true).Tokenize(text));
        // French splits the article off, not the verb
        Assert.Equal("l' homme , c' est", new EuroparlToker("fr", false).Tokenize("l'homme, c'est"));
    }

    [Fact]
    public void NormalizesTextByTheRulesOfEachLanguage()
    {
        var normalizer = new TextNormalizer();
        normalizer.Init();
        string output;
        // English quotes keep the places of the spaces; the ellipsis and the doubled space do not
        Assert.True(normalizer.Apply("\u201CHi\u201D, she said", "en-US", out output));
        Assert.Equal("\"Hi\", she said", output);
        Assert.False(normalizer.Apply("Wait\u2026  what", "en", out output));
        Assert.Equal("Wait... what", output);
        // the English rules leave Japanese alone; its own turn full-width digits into ASCII
        Assert.True(normalizer.Apply("\u201C\uFF11\uFF12\u201D", "ja-JP", out output));
        Assert.Equal("\u201C12\u201D", output);
        // A locale without rules throws rather than returning false.
        Assert.Throws<InvalidDataException>(() => normalizer.Apply("x", "xx-YY", out output));
    }

    [Fact]
    public void FindsScriptsAndRemovesAccents()
    {
        // One script per character, space included: "a" Latin, space Common, "м" Cyrillic, "世"
        // Han, "1" Common.
        Assert.Equal(new[] { Unicode.Script.Latin, Unicode.Script.Common, Unicode.Script.Cyrillic, Unicode.Script.Han, Unicode.Script.Common },
            Unicode.GetScripts("a м世1"));
        // Words break at the comma, at the space and wherever the script changes: Cyrillic to Han,
        // then Han to Latin; the separators themselves are dropped.
        Assert.Equal(new[] { "Hello", "мир", "世界", "abc", "123" }, Unicode.WordbreakByScript("Hello,мир世界abc 123"));
        Assert.Equal(Unicode.Script.Cyrillic, Assert.Single(SpecialScripts.GetAllowedScripts("RUS")));
        Assert.Equal("Cafe naive Angstrom", StringExtras.RemoveAccents("Café naïve Ångström"));
    }

    [Fact]
    public void MeasuresEditDistance()
    {
        // kitten -> sitten -> sittin -> sitting; flaw -> law -> lawn
        Assert.Equal(3, EditDistance.Distance("kitten", "sitting"));
        Assert.Equal(2, EditDistance.Distance("flaw", "lawn"));
        // From an empty string, each of the four letters is one insertion.
        Assert.Equal(4, EditDistance.Distance("", "word"));
    }

    [Fact]
    public void RetrievesDocumentsComparesNGramsAndKeepsDictionaries()
    {
        var docs = new List<Pair<string, string>>
        {
            new Pair<string, string>("cats", "the cat sat on the mat and the cat slept"),
            new Pair<string, string>("dogs", "a dog ran in the park"),
            new Pair<string, string>("birds", "the bird sang in the tree"),
        };
        var index = new IndexedDocSet<string>(docs, new StopWordList(NewFile("the", "a", "in")));
        // With "the" and "in" stopped, only "cat" and "park" count; "cats" holds "cat" twice and
        // ranks first, and "birds", sharing only stop words, is not returned.
        var found = index.QueryFromString("the cat in the park", 3);
        Assert.Equal(new[] { "cats", "dogs" }, found.Select(p => p.First));
        Assert.True(found[0].Second > found[1].Second);
        Assert.Empty(index.QueryFromString("the a in", 3));
        // TF-IDF, where each word of the short document is in every document
        var tfidf = new IndexedDocSet<string>(new List<Pair<string, string>> { new Pair<string, string>("short", "red apple"),
            new Pair<string, string>("long", "red apple pie") }, null, null, IndexedDocSet<string>.RankingFunction.TF_IDF);
        // Only "pie" sets the two documents apart, and only "long" holds it, so "short" is not
        // returned.
        Assert.Equal(new[] { "long" }, tfidf.QueryFromString("red apple pie", 5).Select(p => p.First));

        var checker = new NGramOverlapChecker(NewFile("the cat sat on the mat", "a dog ran in the park"), Encoding.UTF8, false);
        checker.AddQueryLine("the cat sat on the mat", false);
        // the index's n-grams that the first line holds, counted in the index ("the" three times), of all of them:
        // (7/12 * 5/10 * 4/8 * 3/6)^(1/4)
        Assert.Equal(Math.Pow(7.0 / 12 * 5 / 10 * 4 / 8 * 3 / 6, 0.25), checker.Score(), 9);

        // a query's words against a document's: "haus" is matched, "katze" (twice) has no translation
        var translator = new QueryTranslator(NewFile("1 haus", "2 katze"), NewFile("1 house", "2 cat"), NewFile("1 1 0.9"), null, Encoding.UTF8, null, 0.1, false);
        int srcMatches, tgtMatches, tgtContentMatches;
        // The ids 1, 2, 2 stand for haus, katze, katze; only haus has a translation, and it meets
        // house (id 1) in the document, so each count is 1.
        translator.VocabOverlap(new[] { 1, 2, 2 }, new[] { 1 }, out srcMatches, out tgtMatches, out tgtContentMatches, false);
        Assert.Equal(new[] { 1, 1, 1 }, new[] { srcMatches, tgtMatches, tgtContentMatches });

        string dict = Path.GetTempFileName();
        // GetTempFileName creates the file, so it is deleted to let Write create it at that path.
        File.Delete(dict);
        // The duplicate source "house" keeps both of its targets, and the order survives the round
        // trip.
        Assert.True(new SrcFileFormat(dict).Write(new ArrayList { "house", "house", "green house" }, new ArrayList { "Haus", "Gebäude", "Gewächshaus" }));
        ArrayList sources = null, targets = null;
        Assert.True(new SrcFileFormat(dict).Read(ref sources, ref targets));
        Assert.Equal(new[] { "house", "house", "green house" }, sources.Cast<string>());
        Assert.Equal(new[] { "Haus", "Gebäude", "Gewächshaus" }, targets.Cast<string>());
    }

    [Fact]
    public void SplatGivesContentWordsBaseFormsLemmasAndStems()
    {
        const string text = "The children walked to the old library. She reads interesting stories.";
        var bag = HostFactory.CreateHost(ModelDir).CreateAnalysis("en", text);
        // Demands one named analysis from the bag and deserializes it as one token list per
        // sentence.
        List<List<string>> Demand(params string[] name) => StringSerialization.Deserialize<List<List<string>>>(bag.Demand(new AnalysisName(name)));

        // Content words drop "The", "to", "the" and "She" but keep "." and the inflected forms.
        Assert.Equal(new[] { "children walked old library .", "reads interesting stories ." }, Demand("ContentWords").Select(s => string.Join(" ", s)));
        // Each token is lowercased and prefixed with its index, which restarts at 0 in each
        // sentence.
        Assert.Equal(new[] { "0-the", "1-children", "2-walked", "3-to", "4-the", "5-old", "6-library", "7-." }, Demand("Base Forms")[0]);
        // "interesting" becomes "interest", while "reads" and "stories" stay as they are.
        Assert.Equal(new[] { "0-she", "1-reads", "2-interest", "3-stories", "4-." }, Demand("Base Forms")[1]);
        Assert.Equal(new[] { "The child walk to the old library .", "She read interesting story ." }, Demand("Lemmas").Select(s => string.Join(" ", s)));
        // Unlike Lemmas, the stemmer keeps "children" and "interest" and cuts "library" and
        // "stories" to "librari" and "stori".
        Assert.Equal(new[] { "The children walk to the old librari .", "She read interest stori ." }, Demand("Stemmer").Select(s => string.Join(" ", s)));
    }

    [Fact]
    public void SummarizesWithinTheSize()
    {
        var sentences = new List<string>
        {
            "The river floods the valley every spring .",
            "Farmers in the valley plant rice after the river floods .",
            "The rice grows fast in the wet valley soil .",
            "A small bird sang .",
            "Tourists visit the valley to see the river and the rice .",
            "It was late .",
        };
        // The first argument caps the summary at two sentences, and the listed words, "."
        // included, are ignored as stop words.
        var summary = new SBSummarizer(2, 0.8, new[] { "the", "a", "in", "to", "and", "it", "was", "." }).Summarize(sentences);
        // the sentence with the most frequent words first; then their scores are squared and a sentence of other words wins
        Assert.Equal(new[] { sentences[1], sentences[3] }, summary);
        // A size of ten over six sentences returns every sentence.
        Assert.Equal(6, new SBSummarizer(10, 0.8, new string[0]).Summarize(sentences).Count);
    }
}
