/*
 * Exercises the analysis host and the sentence service built on it. The host must list its
 * languages and analyzers and throw typed exceptions for unknown analysis names or languages. The
 * Tokens analysis and the sentence service must split text into sentences whose offsets and spans
 * point back into the source string.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LearningTools.Nlp;
using LearningTools.Nlp.GrammarService;
using Microsoft.Research.Nlp;
using Xunit;
using static TestFiles;

public class SplatHostTests
{
    [Fact]
    public void HostFindsExportedFactoriesAndRejectsUnknownAnalysesAndLanguages()
    {
        var host = HostFactory.CreateHost(ModelDir);

        Assert.Contains("en", host.Languages);
        // Analyzer names join their parts with slashes; below, a three-part AnalysisName with an
        // unknown last part is rejected just like an unknown single name.
        Assert.Contains("Tokens/PennTreebank3/regexes", host.Analyzers("en"));

        var bag = host.CreateAnalysis("en", "Hello.");
        // Creating the bag succeeds; the unknown name fails only when it is demanded.
        Assert.Throws<UndefinedAnalyzerException>(() => bag.Demand(new AnalysisName("No_Such_Analysis")));
        Assert.Throws<UndefinedAnalyzerException>(() => bag.Demand(new AnalysisName("Tokens", "PennTreebank3", "other")));
        Assert.Throws<UnsupportedLanguageException>(() => host.CreateAnalysis("xx", "Hello."));
        Assert.Throws<UnsupportedLanguageException>(() => host.Analyzers("xx"));
    }

    [Fact]
    public void TokensOfAParagraphOfThreeSentences()
    {
        const string text = "Dr. Smith arrived at 10:30 a.m. today. \"Is it raining?\" she asked. The U.S. team won 3-1!";
        var bag = HostFactory.CreateHost(ModelDir).CreateAnalysis("en", text);

        var tokens = StringSerialization.Deserialize<Tokenization>(bag.Demand(new AnalysisName("Tokens")));

        // There are three sentence starts: abbreviations such as Dr., a.m. and U.S. do not split,
        // and the quoted question runs on through "she asked".
        Assert.Equal(new[] { 0, text.IndexOf('"'), text.IndexOf("The") }, tokens.Select(s => s.Offset));
        Assert.Equal(new[] { "Dr.", "Smith", "arrived", "at", "10", ":", "30", "a.m.", "today", "." },
            tokens[0].Tokens.Select(t => t.RawToken));
        // The opening quote keeps its raw text but is normalized to the Penn backquote pair.
        Assert.Equal("``", tokens[1].Tokens[0].NormalizedToken);
        foreach (var token in tokens.SelectMany(s => s.Tokens))
        {
            // Every token's Offset and Len must cut exactly its raw text out of the source.
            Assert.Equal(text.Substring(token.Offset, token.Len), token.RawToken);
        }

        // a self-closing tag stays whole with the sentence it ends
        const string tagged = "A line.<br/>Another line here.";
        tokens = StringSerialization.Deserialize<Tokenization>(HostFactory.CreateHost(ModelDir).CreateAnalysis("en", tagged).Demand(new AnalysisName("Tokens")));
        Assert.Equal(new[] { 0, tagged.IndexOf("Another") }, tokens.Select(s => s.Offset));
    }

    [Fact]
    public async Task SentenceServiceFindsSentencesAndWordsAcrossParagraphs()
    {
        const string text = "The cat sat on the mat. It was happy!\n\nDogs bark.\n\n\nBirds sing. Fish swim?";
        var service = new DorrovikSplatSentenceService();
        service.Initialize(Languages.EnglishUnitedStates, ModelDir);

        List<SentenceInText> sentences = await service.ExtractSentencesAsync(Languages.EnglishUnitedStates, text);

        // Blank lines of any count separate paragraphs, and each start index is counted from the
        // beginning of the whole text.
        Assert.Equal(new[] { 0, text.IndexOf("It"), text.IndexOf("Dogs"), text.IndexOf("Birds"), text.IndexOf("Fish") },
            sentences.Select(s => s.StartIndex));
        Assert.Equal(new[] { "Dogs", "bark", "." }, sentences[2].Words.Select(w => w.RawToken));
        foreach (var word in sentences.SelectMany(s => s.Words))
        {
            Assert.Equal(text.Substring(word.StartIndex, word.Length), word.RawToken);
        }
    }
}
