using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BelviNex;
using Xunit;

// The phrase rule extractor (BELTATECPhrRuleExtractor.exe) on the five-pair German-English corpus in PhraseExtractorData:
// c.txt / e.txt / AlignedTable.txt ("src-tgt" links), and wa.txt, two of the pairs in the word aligner's
// "word ({ bidi / forward / backward })" format.
public class PhraseExtractorTests
{
    /// <summary>
    /// CallerFilePath is filled in at compile time, so the data folder is found beside this source
    /// file rather than beside the build output.
    /// </summary>
    private static string DataDir([CallerFilePath] string path = "")
    {
        return Path.Combine(Path.GetDirectoryName(path), "PhraseExtractorData");
    }

    private static string NewWorkDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "PhraseExtractorTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The output files and a single thread are always passed first, and each test's own arguments
    /// follow them; whatever the extractor writes to stderr is returned so that refusals can be
    /// checked.
    /// </summary>
    private static string Run(string dir, params string[] args)
    {
        string[] files =
        {
            "-o_ce", Path.Combine(dir, "PhraseC2E.txt"), "-o_ec", Path.Combine(dir, "PhraseE2C.txt"),
            "-w_ce", Path.Combine(dir, "word.c2e"), "-w_ec", Path.Combine(dir, "word.e2c"),
            "-outphrasetable", Path.Combine(dir, "table.txt"), "-numthread", "1",
        };
        // Console.Error is process-wide, so it is restored in finally; otherwise a throwing run
        // would leave later tests writing into this StringWriter.
        TextWriter stderr = Console.Error;
        StringWriter said = new StringWriter();
        Console.SetError(said);
        try
        {
            new BELTATECExtractController().ExtractController(files.Concat(args).ToArray());
        }
        finally
        {
            Console.SetError(stderr);
        }
        return said.ToString();
    }

    private static float[] Scores(string table, string entry)
    {
        string line = File.ReadAllLines(table).Single(l => l.StartsWith(entry + " ||| ", StringComparison.Ordinal));
        // The 5 skips the " ||| " that follows the entry. Invariant culture keeps "0.3" parsing as
        // 0.3 whatever the machine's locale.
        return line.Substring(entry.Length + 5).Split(' ').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
    }

    [Fact]
    public void WritesThePhraseTableOfAWordAlignedCorpus()
    {
        string dir = NewWorkDir();
        Run(dir, "-tphr", "-srct", Path.Combine(DataDir(), "c.txt"), "-tart", Path.Combine(DataDir(), "e.txt"),
            "-at", Path.Combine(DataDir(), "AlignedTable.txt"));

        string table = Path.Combine(dir, "table.txt");
        // p(c|e) lex(c|e) lex(e|c) p(e|c), phrase probabilities discounted by 0.7:
        // "das" is "the" 4 times and "that" once; "the" is always "das".
        Assert.Equal(new[] { 3.3f / 4, 1f, 0.8f, 3.3f / 5 }, Scores(table, "das ||| the"), new FloatComparer());
        // "das" to "that" is seen once and discounted to 0.3. "that" occurs only here, so p(c|e)
        // is 0.3 / 1, while "das" occurs 5 times, so p(e|c) is 0.3 / 5.
        Assert.Equal(new[] { 0.3f / 1, 1f, 0.2f, 0.3f / 5 }, Scores(table, "das ||| that"), new FloatComparer());
        // "is small" comes from "ist klein" twice and from "ist ja klein" (ja unaligned) once.
        Assert.Equal(new[] { 1.3f / 3, 1f, 1f, 1.3f / 2 }, Scores(table, "ist klein ||| is small"), new FloatComparer());
        // An unaligned source word pairs with <NULL>, and every score comes out 0.3 / 1 or 1.
        Assert.Equal(new[] { 0.3f / 1, 1f, 1f, 0.3f / 1 }, Scores(table, "ja ||| <NULL>"), new FloatComparer());
        // lese das buch gern -> i like reading the book: the crossing link keeps "buch gern" out
        Assert.DoesNotContain(File.ReadAllLines(table), l => l.StartsWith("buch gern ", StringComparison.Ordinal));
        // Only the phrase table may remain: the -o_ce, -o_ec, -w_ce and -w_ec files must be gone
        // after the run.
        Assert.Equal(new[] { "table.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName));
    }

    [Fact]
    public void ConvertsTheWordAlignmentFirst()
    {
        string dir = NewWorkDir();
        File.Copy(Path.Combine(DataDir(), "wa.txt"), Path.Combine(dir, "wa.txt"));
        Run(dir, "-tphr", "-needconvertwa", "-srctrgali", Path.Combine(dir, "wa.txt"), "-srct", Path.Combine(dir, "src.txt"),
            "-tart", Path.Combine(dir, "tgt.txt"), "-at", Path.Combine(dir, "align.txt"));

        Assert.Equal(new[] { "das haus ist klein", "das haus ist sehr klein" }, File.ReadAllLines(Path.Combine(dir, "src.txt")));
        Assert.Equal(new[] { "the house is small", "the house is very small" }, File.ReadAllLines(Path.Combine(dir, "tgt.txt")));
        // sehr-very is only in one direction: the refined merge adds it to the intersection
        Assert.Equal(new[] { "0-0 1-1 2-2 3-3", "0-0 1-1 2-2 3-3 4-4" }, File.ReadAllLines(Path.Combine(dir, "align.txt")));
        Assert.Contains("sehr ||| very ||| 0.30000000 1.00000000 1.00000000 0.30000000", File.ReadAllLines(Path.Combine(dir, "table.txt")));
    }

    [Fact]
    public void UnknownOrIncompleteParametersEndWithoutWriting()
    {
        string dir = NewWorkDir();
        string said = Run(dir, "-tphr", "-bogus");
        Assert.Contains("Parameter of -bogus is not validate!", said);
        said = Run(dir, "-tphr", "-srct");
        Assert.Contains("Parameter format errors!", said);
        // Neither refused run, with an unknown flag or with -srct lacking its value, may leave any
        // file behind.
        Assert.Empty(Directory.GetFiles(dir));
    }

    private class FloatComparer : System.Collections.Generic.IEqualityComparer<float>
    {
        /// <summary>
        /// The absolute tolerance of 1e-5 absorbs float rounding in quotients such as 3.3f / 4.
        /// </summary>
        public bool Equals(float x, float y) { return Math.Abs(x - y) < 1e-5; }
        /// <summary>
        /// A constant hash keeps values that are equal within the tolerance in the same bucket.
        /// Only Equals decides equality here.
        /// </summary>
        public int GetHashCode(float f) { return 0; }
    }
}
