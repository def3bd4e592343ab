/*
 * Trains a syllable model from interpunct-split words written to a fresh temporary directory, then
 * builds a Syllabifier from that directory. It checks that words are split as in the list, that
 * surrounding quotes, commas and parentheses stay in place, and that digits come back unchanged.
 */
using System.IO;
using System.Linq;
using Syllabify;
using Xunit;

public class SyllabifierTests
{
    // A small hand-made word list, syllables split by interpuncts.
    static readonly string[] Words =
    {
        "ba·na·na", "sys·tem", "win·ter", "pa·per", "hap·py", "gar·den", "mo·ment", "sis·ter",
        "num·ber", "ti·ger", "pen·cil", "ro·bot", "lem·on", "den·tist", "ba·sket", "mu·sic",
    };

    [Fact]
    public void TrainsThenSplitsWordsIntoSyllables()
    {
        var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, "words"), Words);
        File.WriteAllLines(Path.Combine(dir, "dictionary"), Words.Take(2));
        // Train writes its weights beside the word list and the two-word dictionary, before the
        // Syllabifier is built from that directory.
        Syllabifier.Train(Path.Combine(dir, "words"), Path.Combine(dir, "weights"));

        var syllabifier = new Syllabifier(dir);

        Assert.Equal("ba·na·na", syllabifier.Syllabify("banana"));
        Assert.Equal("win·ter", syllabifier.Syllabify("winter"));
        Assert.Equal("\"pa·per,\"", syllabifier.Syllabify("\"paper,\""));
        Assert.Equal("(sys·tem)", syllabifier.Syllabify("(system)"));
        Assert.Equal("42", syllabifier.Syllabify("42"));
        Directory.Delete(dir, true);
    }
}
