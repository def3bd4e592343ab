/*
 * Builds a six-pair German-English corpus from the parallel static arrays, where a link "i-j" ties
 * source word i to target word j, both zero-based. Extracted phrases become "source ||| target"
 * strings sorted ordinally, so lists compare whatever order an extractor yields them in.
 * PairCounts tallies those strings over the corpus and feeds both the discounting and the pruning
 * tests. Most tests write their inputs into a fresh temp folder from NewDir and read the tools'
 * output files back. Beyond extraction, the tests cover BLEU and minimum Bayes risk, configuration
 * parsing, the model server, decoder hooks, treelet tables and the refusal of malformed input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.MT;
using Common.MT.BLEU;
using Common.MT.DiscPhrases;
using Common.MT.PhrasalDecoder;
using Common.MT.PhraseExtraction;
using Common.MT.Reranking;
using Common.MT.TreeletExtraction;
using Common.MT.WordAlignment;
using Common.Text;
using Xunit;

// Common's phrase tables and MT tools on six word-aligned German-English sentence pairs: phrase extraction and
// counting, lexical and Model 1 scores, count discounting and reordering counts, pruning, BLEU and minimum Bayes risk,
// and the MT system's configuration files, model server, decoder hooks and treelet tables.
public class PhraseTablesTests
{
    static readonly string[] German = { "das haus ist klein", "das haus ist sehr klein", "das buch ist klein", "ich lese das buch gern", "das ist ja klein", "ich lese gern" };
    static readonly string[] English = { "the house is small", "the house is very small", "the book is small", "i like reading the book", "that is small", "i like to read" };
    /// <summary>
    /// Pair 3 has the crossing link 4-1 (gern to like); pair 4 leaves ja (word 2) unaligned; pair 5
    /// leaves "to" (word 2) unaligned.
    /// </summary>
    static readonly string[] Links = { "0-0 1-1 2-2 3-3", "0-0 1-1 2-2 3-3 4-4", "0-0 1-1 2-2 3-3", "0-0 1-2 2-3 3-4 4-1", "0-0 1-1 3-2", "0-0 1-3 2-1" };

    static List<WordAlignedPair> Corpus()
    {
        // Each pair takes the German sentence, English sentence and links at the same index.
        return German.Select((s, i) => WordAlignedPair.FromEuroparlFormat(s, English[i], Links[i])).ToList();
    }

    static string NewDir()
    {
        // A new GUID-named folder on each call, so tests never share output files.
        string dir = Path.Combine(Path.GetTempPath(), "phrasetables-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The span is half-open: a span (1, 3) gives words 1 and 2.
    /// </summary>
    static string Words(WordAlignedPair wap, Pair<int, int> span, bool fSource)
    {
        return string.Join(" ", Enumerable.Range(span.First, span.Second - span.First).Select(i => fSource ? wap.Source(i) : wap.Target(i)));
    }

    static List<string> Phrases(IPhraseExtractor ipe, WordAlignedPair wap, bool fIncludeBoundaryUnaligned)
    {
        var isc = new WordSizeChecker(3);
        // The checker is told of the pair through NewAlignment before Phrases uses it.
        isc.NewAlignment(wap);
        return Sorted(ipe.Phrases(wap, isc, fIncludeBoundaryUnaligned).Select(pb => Words(wap, pb.Source, true) + " ||| " + Words(wap, pb.Target, false)));
    }

    static List<string> Sorted(IEnumerable<string> e)
    {
        return e.OrderBy(s => s, StringComparer.Ordinal).ToList();
    }

    // "source ||| target" -> number of times the optimized extractor finds it, starting at aligned words
    static Dictionary<string, int> PairCounts()
    {
        var counts = new Dictionary<string, int>();
        foreach (var wap in Corpus())
            foreach (string p in Phrases(new OptimizedPhraseExtractor(), wap, false))
                counts[p] = (counts.TryGetValue(p, out int c) ? c : 0) + 1;
        return counts;
    }

    static Dictionary<string, double[]> Table(string file)
    {
        // Keys are "source ||| target" and values are the numbers of the third field; a repeated
        // key would make ToDictionary throw.
        return File.ReadLines(file).Select(l => l.Split(new[] { " ||| " }, StringSplitOptions.None))
            .ToDictionary(f => f[0] + " ||| " + f[1], f => f[2].Split(' ').Select(double.Parse).ToArray());
    }

    [Fact]
    public void ExtractorsFindThePhrasePairsAndTheBuilderCountsThem()
    {
        var corpus = Corpus();
        // "to" is unaligned: the phrases of lese and gern may take it in
        var expected = new[] { "gern ||| like", "gern ||| like to", "ich ||| i", "lese ||| read", "lese ||| to read", "lese gern ||| like to read" };
        Assert.Equal(Sorted(expected), Phrases(new OptimizedPhraseExtractor(), corpus[5], true));
        foreach (var wap in corpus)
            Assert.Equal(Phrases(new OptimizedPhraseExtractor(), wap, true), Phrases(new ExhaustivePhraseExtractor(), wap, true));
        // without unaligned edge words: neither "to" nor "ja" at an edge
        Assert.Equal(Sorted(new[] { "gern ||| like", "ich ||| i", "lese ||| read", "lese gern ||| like to read" }), Phrases(new ExhaustivePhraseExtractor(), corpus[5], false));
        // "ist ja klein" stays, because ja is unaligned inside the phrase, not at its edge.
        Assert.Equal(Sorted(new[] { "das ||| that", "das ist ||| that is", "ist ||| is", "ist ja klein ||| is small", "klein ||| small" }), Phrases(new ExhaustivePhraseExtractor(), corpus[4], false));

        // one topic: relative frequencies of the pairs, each way (das: 4 times the, once that; the: always das)
        string dir = NewDir(), pairs = Path.Combine(dir, "pairs");
        // Every sentence gets topic "1", and the builder writes that topic's table to the file
        // with suffix "_0".
        File.WriteAllLines(Path.Combine(dir, "topics.txt"), German.Select(s => "1"));
        new WeightedPhraseTableBuilder(pairs, Corpus(), new OptimizedPhraseExtractor(), new WordSizeChecker(3), new List<IPhraseScorer>(), false, Path.Combine(dir, "topics.txt"));
        var table = Table(pairs + "_0");
        // The first column divides the pair's count by its source phrase's count: das ||| the is 4
        // of 5 das, which gives 0.8. The second column is 1 because "the" only ever comes from
        // das.
        Assert.Equal(new[] { 0.8, 1, 2.71828 }, table["das ||| the"]);
        Assert.Equal(new[] { 0.2, 1, 2.71828 }, table["das ||| that"]);
        Assert.Equal(new[] { 1, 0.8, 2.71828 }, table["ist ||| is"]);
        Assert.Equal(1.0 / 3, table["lese ||| to read"][0], 6);
        Assert.Equal(new[] { 1, 1, 2.71828 }, table["das haus ||| the house"]);
        // The topic table holds 34 distinct pairs.
        Assert.Equal(34, table.Count);

        // discontiguous phrases with their counts: joint, target, source
        new DiscPhrasesBuilder().Extract(Path.Combine(dir, "disc"), Corpus(), 3, 1, 3, 10);
        var disc = File.ReadLines(Path.Combine(dir, "disc.counts")).Select(l => l.Split(new[] { " ||| " }, StringSplitOptions.None))
            .ToDictionary(f => f[0] + " ||| " + f[1], f => f[3]);
        Assert.Equal("3 3 3", disc["das X ist ||| the X is"]);
        Assert.Equal("2 2 3", disc["das X klein ||| the X small"]);
        Assert.Equal("1 2 3", disc["das X klein ||| that X small"]);
        // Joint 4 and target 4 because "the" always comes from das; source 5 counts the one "that"
        // as well.
        Assert.Equal("4 4 5", disc["das ||| the"]);
        Assert.Equal("1 1 1", disc["ich X gern ||| i like"]);
        // with the links of the pair's own words, counted from the first word of each side
        Assert.Contains("das X ist ||| the X is ||| 3:0-0,2-2 ||| 3 3 3", File.ReadLines(Path.Combine(dir, "disc.counts")));
    }

    [Fact]
    public void ScoresOfThePhraseTableAreTheirCountsAndTables()
    {
        var lex = new WordTranslationLexicon(Corpus(), "NULL");
        // das is linked to the four times and to that once: 4/5 = 0.8.
        Assert.Equal(0.8, lex.ProbTargetGivenSource("das", "the"), 10);
        Assert.Equal(1.0, lex.ProbSourceGivenTarget("das", "the"));
        // lese is linked to reading in pair 3 and to read in pair 5, so each gets 0.5.
        Assert.Equal(0.5, lex.ProbTargetGivenSource("lese", "reading"));
        Assert.Equal(1, lex.JointCount("ja", "NULL"));      // ja and to are unaligned
        Assert.Equal(1, lex.JointCount("NULL", "to"));
        // Translations are listed with the more likely one first.
        Assert.Equal(new[] { "the=0.8", "that=0.2" }, lex.Pairs("das").Select(p => p.First + "=" + p.Second));

        // Model 1: the product over words of t(word | NULL) + the sum of t(word | other side's words), 0.01 for unseen pairs;
        // the null word is <UNK>, word 0 of a vocab, as ModelOne writes it
        string dir = NewDir(), deGivenEn = Path.Combine(dir, "de_en.ttable"), enGivenDe = Path.Combine(dir, "en_de.ttable");
        File.WriteAllLines(deGivenEn, new[] { "das <UNK> 0.1", "das the 0.7", "haus house 0.8", "haus the 0.1" });
        File.WriteAllLines(enGivenDe, new[] { "the das 0.6", "house haus 0.9", "the <UNK> 0.2" });
        var ppi = new PhrasePairInfo("das haus ||| the house ||| 0-0 1-1", 2);
        // Worked example: das gets t(das|<UNK>) 0.1 + t(das|the) 0.7 + 0.01 for unseen house,
        // which is 0.81. haus gets 0.01 for unseen <UNK> + 0.1 + 0.8, which is 0.91, and the score
        // is their product.
        Assert.Equal((0.1 + 0.7 + 0.01) * (0.01 + 0.1 + 0.8), new ModelOneSrcGivenTgtScorer(deGivenEn, 0.01f).ScorePhrase(ppi), 6);
        // the gets 0.2 from <UNK> + 0.6 from das + 0.01 for unseen haus; house gets 0.01 + 0.01 +
        // 0.9, and the score is their product.
        Assert.Equal((0.2 + 0.6 + 0.01) * (0.01 + 0.01 + 0.9), new ModelOneTgtGivenSrcScorer(enGivenDe, 0.01f).ScorePhrase(ppi), 6);

        // counts of counts of the extracted pairs: 19 seen once, 9 twice, 3 four times
        string counts = Path.Combine(dir, "counts.txt");
        // Each count line carries a fixed alignment field and a fixed "1:0" field, with the pair's
        // count as the last field.
        File.WriteAllLines(counts, PairCounts().Select(kv => kv.Key + " ||| 0-0 ||| 1:0 ||| " + kv.Value));
        Func<PhraseDiscountingType, bool, CountDiscounting> discounting = (t, byLength) =>
            new CountDiscounting(counts, new ParamPhraseExtraction { DiscountType = t, DiscountLimit = 4, LengthBasedDiscount = byLength });
        // Good-Turing for a count of 1: (r+1) * n(r+1) / n(r) = 2 * 9 / 19.
        Assert.Equal(2.0 * 9 / 19, discounting(PhraseDiscountingType.GTDiscount, false).ComputeDiscountedCount(1, 1), 10);
        var modified = discounting(PhraseDiscountingType.ModifiedGTDiscount, false);
        Assert.Equal(19.0 / (19 + 2 * 9), modified.MidifiedDiscountValue, 10);
        Assert.Equal(1 - 2 * modified.MidifiedDiscountValue * 9 / 19, modified.ComputeDiscountedCount(1, 1), 10);
        // Absolute discounting takes 4 down to 3.5 here, and None returns the count unchanged.
        Assert.Equal(3.5, discounting(PhraseDiscountingType.AbsoluteDiscount, false).ComputeDiscountedCount(4, 1));
        Assert.Equal(4, discounting(PhraseDiscountingType.None, false).ComputeDiscountedCount(4, 1));
        // by the target phrase's length: 5 and 4 one-word targets seen once and twice, 7 and 4 two-word ones
        var byLength = discounting(PhraseDiscountingType.GTDiscount, true);
        // The second argument of ComputeDiscountedCount is the target length. One-word targets use
        // their own counts of counts, 2 * 4 / 5, and two-word targets give 2 * 4 / 7.
        Assert.Equal(2.0 * 4 / 5, byLength.ComputeDiscountedCount(1, 1), 10);
        Assert.Equal(2.0 * 4 / 7, byLength.ComputeDiscountedCount(1, 2), 10);

        // reordering: how many pairs have each orientation, by the length of the target phrase
        string table = Path.Combine(dir, "pt.txt"), backoff = Path.Combine(dir, "backoff.txt");
        File.WriteAllLines(table, new[]
        {
            "das ||| the ||| 0.8 1 0.7 0.6 ||| 5 4 4 ||| 4:0-0 ||| 3:0 1:2 ||| 0/0",
            "das haus ||| the house ||| 1 1 0.5 0.5 ||| 2 2 2 ||| 2:0-0 1-1 ||| 2:0 ||| 0/0",
            "gern ||| like ||| 1 1 0.5 0.5 ||| 2 2 2 ||| 2:0-0 ||| 1:1 1:4 ||| 0/0",
        });
        // The backoff file begins with "BackoffByLength", followed by one row for each orientation
        // name and two numbers; the grid maps each name to those numbers.
        SmoothReordering.GatherParams(table, backoff, false);
        var rows = File.ReadAllLines(backoff);
        Assert.Equal("BackoffByLength", rows[0]);
        var grid = rows.Skip(1).Select(r => r.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToDictionary(f => f[0], f => f[1] + " " + f[2]);
        Assert.Equal("1 1", grid["mono_Follows"]);
        Assert.Equal("1 0", grid["swap_Follows"]);
        Assert.Equal("1 0", grid["disc_Follows"]);
        Assert.Equal("1 0", grid["swap_Precedes"]);
        Assert.Equal("0 0", grid["disc_Precedes"]);
    }

    [Fact]
    public void PruningDropsChancePairsAndKeepsTheBestTranslations()
    {
        // the extracted pairs as a phrase table: channels, then source, target and joint counts
        var counts = PairCounts();
        // Sums the counts of every pair whose source side (0) or target side (1) equals the
        // phrase.
        Func<int, string, int> marginal = (side, phrase) => counts.Where(kv => kv.Key.Split(new[] { " ||| " }, StringSplitOptions.None)[side] == phrase).Sum(kv => kv.Value);
        var lines = counts.Keys.OrderBy(k => k, StringComparer.Ordinal).Select(k =>
        {
            string[] st = k.Split(new[] { " ||| " }, StringSplitOptions.None);
            // Worked example for das ||| the: joint 4, das seen 5 times and the seen 4 times, so
            // dFwdMLE = 4/4 = 1 and dRevMLE = 4/5 = 0.8, as the line checked below shows.
            var pp = new OnePhrasePair(st[0], st[1], "0-0", Orientation.mono_Follows, null, counts[k]) { iSource = marginal(0, st[0]), iTarget = marginal(1, st[1]) };
            pp.dFwdMLE = (double)pp.iJoint / pp.iTarget;
            pp.dRevMLE = (double)pp.iJoint / pp.iSource;
            pp.dFwdModel1 = pp.dRevModel1 = 0.5;
            return pp.ToFullString(false, true, null, null);
        }).ToList();
        Assert.Contains("das ||| the ||| 1 0.8 0.5 0.5 ||| 5 4 4 ||| 4:0-0 ||| 4:0 ||| 0/0", lines);
        string dir = NewDir(), table = Path.Combine(dir, "pt.txt"), pruned = Path.Combine(dir, "pruned.txt");
        File.WriteAllLines(table, lines);

        // Fisher's test over 6 sentences for pairs seen fewer than 3 times: 2 2 2 (p = 1/15) stays,
        // 1 1 1 (p = 1/6), 2 1 1, 5 1 1 and 2 3 2 (p = 1/5) go
        new PrunePhraseTable(6, 3, 0, true, false).Prune(table, pruned, false);
        var kept = Sorted(File.ReadLines(pruned).Select(OnePhrasePair.FirstTwoColumns));
        Assert.Equal(Sorted(new[] { "buch ||| book", "das ||| the", "das buch ||| the book", "das haus ||| the house", "das haus ist ||| the house is",
            "gern ||| like", "haus ||| house", "haus ist ||| house is", "ich ||| i", "ist ||| is", "klein ||| small" }), kept);
        string gz = Path.Combine(dir, "pt.gz");
        using (var sw = Common.IO.GZHelper.OpenWriter(gz, PhraseTableBuilder.ptEncoding, true))
            lines.ForEach(sw.WriteLine);
        // Given the gzip flag, Prune reads and writes compressed tables, and the kept pairs are
        // the same.
        new PrunePhraseTable(6, 3, 0, true, false).Prune(gz, pruned + ".gz", true);
        Assert.Equal(kept, Sorted(Common.IO.FileEnum.GetLinesMaybeGZ(pruned + ".gz", Encoding.UTF8).Select(OnePhrasePair.FirstTwoColumns)));
        // without a sentence count there is no Fisher test
        new PrunePhraseTable(0, 3, 0, true, false).Prune(table, pruned, false);
        // With a sentence count of 0, every line is kept.
        Assert.Equal(lines.Count, File.ReadLines(pruned).Count());
        // by lexical scores: pairs seen once whose words are many on one side, against threshold 2
        new PrunePhraseTable(6, 3, 2.0, false, true).Prune(table, pruned, false);
        Assert.Equal(Sorted(new[] { "das ist ||| that is", "das ist ja ||| that is", "ist ja ||| is", "ist ja klein ||| is small" }),
            Sorted(lines.Select(OnePhrasePair.FirstTwoColumns).Except(File.ReadLines(pruned).Select(OnePhrasePair.FirstTwoColumns))));

        // weights 1 1: at most 2 translations of a source phrase, within half the best score; lines without two scores are dropped
        string pit = Path.Combine(dir, "pit.txt");
        File.WriteAllLines(pit, new[] { "das ||| the ||| 0.8 1", "das ||| that ||| 0.2 1", "das ||| this ||| 0.05 0.1", "das ||| the house ||| 0.5 0.5",
            "ist klein ||| is small ||| 1 0.5", "ist klein ||| is tiny ||| 0.1 0.5", "ist ||| is ||| 1 1 1", "ja ||| yes" });
        PrunePhraseTable.SimplePhrasePruningForPIT(pit, pit + ".out", "1_1", 2, 1, 0.5f, "utf-8", "utf-8");
        // Scores are summed with weights 1 1. das gives the 1.8, that 1.2 and the house 1.0, and
        // only the best two are kept. is tiny has 0.6, which is below half of is small's 1.5. The
        // lines of ist ||| is (three scores) and ja ||| yes (no scores) are dropped.
        Assert.Equal(new[] { "das ||| the ||| 0.8 1", "das ||| that ||| 0.2 1", "ist klein ||| is small ||| 1 0.5" }, File.ReadAllLines(pit + ".out"));
        PrunePhraseTable.SimplePhrasePruningForPIT(pit, pit + ".out", "1_1", 5, 2, 0.1f, "utf-8", "utf-8");
        Assert.Equal(new[] { "ist klein ||| is small ||| 1 0.5", "ist klein ||| is tiny ||| 0.1 0.5" }, File.ReadAllLines(pit + ".out"));
    }

    [Fact]
    public void BleuIsComputedAsByHandAndMinimumBayesRiskPicksTheConsensus()
    {
        string[] refs = { "the small house is very old", "the little house is old" };
        // 5/5 words, 4/4 bigrams, 3/3 trigrams, 1/2 4-grams of the references; the closest reference is as long
        var bf = new BleuFeatures(4, "the small house is old", refs, BleuFeatures.ReferenceLength.Closest);
        Assert.Equal(new double[] { 5, 4, 3, 1 }, bf.MatchedNGrams);
        // The fourth root of the precisions 1, 1, 1 and 1/2, with no brevity penalty because a
        // 5-word reference exists.
        Assert.Equal(Math.Pow(0.5, 0.25), bf.BleuScore(), 10);
        // the average reference is 5.5 words: brevity penalty exp(1 - 5.5 / 5)
        Assert.Equal(Math.Pow(0.5, 0.25) * Math.Exp(-0.1), new BleuFeatures(4, "the small house is old", refs, BleuFeatures.ReferenceLength.Average).BleuScore(), 10);

        // a file of two sentences with two references each: matches 11/11, 9/9, 6/7, 3/5
        string dir = NewDir(), test = Path.Combine(dir, "test.txt"), refFile = Path.Combine(dir, "refs.txt");
        File.WriteAllLines(test, new[] { "The small house is old", "a cat sat on the mat" });
        File.WriteAllLines(refFile, refs.Concat(new[] { "the cat sat on the mat", "a cat is on the mat" }));
        var file = BleuUtils.CSComputeFileBleuScore(4, false, BleuFeatures.ReferenceLength.Closest, 2, refFile, test, "");
        Assert.Equal(new double[] { 11, 9, 6, 3 }, file.MatchedNGrams);
        // The closest references match both lengths, so the score is the fourth root of 1 * 1 *
        // 6/7 * 3/5.
        Assert.Equal(Math.Pow(6.0 / 7 * 3 / 5, 0.25), file.BleuScore(), 10);
        // m_sent counts the test sentences that were read.
        Assert.Equal(2, file.m_sent);
        // case-sensitive, "The" matches nothing
        Assert.Equal(new double[] { 10, 8, 5, 2 }, BleuUtils.CSComputeFileBleuScore(4, true, BleuFeatures.ReferenceLength.Closest, 2, refFile, test, "").MatchedNGrams);

        // the best-scored hypothesis is scrambled; with a flat distribution the one closest to all others wins
        var nbest = new List<KeyValuePair<string, double>>
        {
            new KeyValuePair<string, double>("house the small old is", -0.9),
            new KeyValuePair<string, double>("the small house is old", -1.0),
            new KeyValuePair<string, double>("the small house is very old", -1.1),
            new KeyValuePair<string, double>("a small house is old", -1.2),
            new KeyValuePair<string, double>("the little house is old", -1.3),
        };
        Assert.Equal(1, MinimumBayesRisk.BleuMBR(nbest, 1));
        // At scale 100, the choice moves to index 0, the best-scored but scrambled hypothesis; at
        // scale 1 it is index 1.
        Assert.Equal(0, MinimumBayesRisk.BleuMBR(nbest, 100));
        var loss = MinimumBayesRisk.BleuLoss(new List<int> { 1, 2, 3, 4, 5 });
        // The loss is near 0 for an identical token sequence and above 0.9 for the same tokens
        // reversed.
        Assert.True(loss(new List<int> { 1, 2, 3, 4, 5 }) < 0.01 && loss(new List<int> { 5, 4, 3, 2, 1 }) > 0.9);
        var scaleData = new List<Pair<List<string>, List<KeyValuePair<string, double>>>> { new Pair<List<string>, List<KeyValuePair<string, double>>>(refs.ToList(), nbest) };
        Assert.Equal(1, MinimumBayesRisk.BleuFindScaleFactor(scaleData, false));
    }

    [Fact]
    public void ConfigFilesNameTheModelsOfASystem()
    {
        string dir = NewDir(), ini = Path.Combine(dir, "mt.ini");
        // Lines starting with ';' are comments. In a model entry, the fourth comma-separated field
        // is the type and the eighth is the file. Server lists are trimmed after commas, so eng_lm
        // is listed under both server1 and server2.
        File.WriteAllLines(ini, new[] { "; models", "[Models]", "deu_eng_map = a,b,c,phrases,e,f,g,deu.eng.phrases", "eng_lm = a,b,c,lm,e,f,g,eng.lm",
            "eng_tc = a,b,c,truecase,e,f,g,eng.tcm", "[Virtual_Model_Types_Definition]", "server1 = deu_eng_map, eng_lm", "server2 = eng_lm,eng_tc", "[Other]", "x = y" });
        var models = new MTConfigIni(ini).ModelsDefined;
        Assert.Equal(Modelserver.model_type.map, models["deu_eng_map"].model_type);
        Assert.Equal("eng.tcm", models["eng_tc"].filename);
        Assert.Equal(new[] { "server1", "server2" }, models["eng_lm"].server_name);

        string config = Path.Combine(dir, "deu.eng.general.decoder.config");
        File.WriteAllLines(config, new[] { "// phrasal", "PhraseTable = deu.eng.phrases", "TruecaseModel = eng.tcm", "ModelWrapLanguageModels = eng.lm eng2.lm", "BeamSize=50" });
        // Reads "key = value" lines; ModelWrapLanguageModels is split on spaces into the LM list.
        var args = new DecoderArgs(config);
        Assert.Equal(AModel.EngineType.phrasal, args.Engine);
        Assert.Equal(new[] { "eng.lm", "eng2.lm" }, args.LMs);
        Assert.Equal("50", args.GetOptionValue("BeamSize"));
        Assert.Equal(new[] { "// phrasal", "PhraseTable = deu.eng.phrases", "TruecaseModel = eng.tcm", "ModelWrapLanguageModels = eng.lm eng2.lm", "BeamSize = 10", "NBest = 5" },
            args.ToArgs(new Dictionary<string, string> { { "BeamSize", "10" }, { "NBest", "5" } }));
        Assert.Equal(new[] { "eng:truecase", "deu.eng.phrases:phrases", "eng:lm", "eng2:lm" },
            DecoderArgs.GetModelBaseNameAndType(config).Select(p => p.First + ":" + p.Second));

        string cmn = Path.Combine(dir, "deu.eng.general.noninteractive.cmn");
        File.WriteAllLines(cmn, new[] { "mappingtable deu eng.mappings", "remotemappings deu other.mappings 1", "t2s_lm lm target0 x eng.lm", "truecase x y eng.tcm" });
        // The .cmn commands give the treelet engine: mappingtable supplies Map1 and remotemappings
        // supplies Map2.
        var treelet = new TreeletArgs(cmn);
        Assert.Equal(AModel.EngineType.treelet, treelet.Engine);
        Assert.Equal("eng.mappings", treelet.Map1);
        Assert.Equal("other.mappings", treelet.Map2);
        Assert.Equal(new[] { "eng.lm" }, treelet.LMs);
        // The replacement keyed by "target0" takes the place of the whole t2s_lm line, the third
        // command.
        Assert.Equal("t2s_lm lm target0 x other.lm", treelet.ToArgs(new Dictionary<string, string> { { "target0", "t2s_lm lm target0 x other.lm" } })[2]);

        // a release of two systems, each with its project config, its files and the build it came from
        string release = NewDir();
        foreach (var sys in new[] { new[] { "deu", "deu.eng.general.decoder.config", "deu.eng.phrases" }, new[] { "fra", "fra.eng.general.noninteractive.cmn", "fra.eng.mappings" } })
        {
            // Each system lives under release/v1/<language pair and domain>/<timestamp>, with
            // configs and final folders. Its train.log holds the build path from which Branch and
            // Build are read.
            string archive = Path.Combine(release, "v1", sys[0] + "_eng_general", "2020_01_02_03h_04m_05s");
            Directory.CreateDirectory(Path.Combine(archive, "configs"));
            Directory.CreateDirectory(Path.Combine(archive, "final"));
            File.WriteAllText(Path.Combine(archive, "configs", sys[0] + "-eng-general.projectconfig"), "");
            File.WriteAllText(Path.Combine(archive, "final", sys[1]), "PhraseTable = " + sys[2]);
            File.WriteAllText(Path.Combine(archive, "final", sys[2]), "");
            File.WriteAllText(Path.Combine(archive, "train.log"), @"\\buildstore.example\Builds\Builds\torvetor\main\official\1234.5\retail\amd64");
        }
        var systems = ModelFile.FindAllSystems(true, "v1", release);
        Assert.Equal(new[] { "deu_eng_general main 1234.5", "fra_eng_general main 1234.5" }, systems.Select(s => s.x_y_domain + " " + s.Branch + " " + s.Build).OrderBy(s => s));
        var inis = ModelFile.FindAllIni(systems).OrderBy(t => t.Item2.Basename).ToList();
        Assert.Equal(AModel.EngineType.phrasal, inis[0].Item1);
        // SGUniqName joins the language-pair folder with the config file name.
        Assert.Equal(Path.Combine("deu_eng", "deu.eng.general.decoder.config"), inis[0].Item2.SGUniqName);
        Assert.Equal(AModel.EngineType.treelet, inis[1].Item1);
    }

    [Fact]
    public void ModelServerServesAModelUntilDisposed()
    {
        string exeDir = AppDomain.CurrentDomain.BaseDirectory, model = Path.Combine(NewDir(), "deu.eng.phrases");
        File.WriteAllText(model, "");
        int port;
        using (var server = new Modelserver(exeDir, true, "phrasetables"))
        {
            string served = server.ServeModel(Modelserver.model_type.map, model);
            Assert.Equal("deu.eng.phrases@" + Environment.MachineName, served.Substring(0, served.LastIndexOf(':')));
            port = int.Parse(served.Substring(served.LastIndexOf(':') + 1));
            using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", port))
                Assert.Equal("mappingtable " + model, new StreamReader(client.GetStream()).ReadLine());
        }
        // No file whose name starts with the given prefix plus "_sync_" is left in the executable
        // folder after Dispose.
        Assert.Empty(Directory.GetFiles(exeDir, "phrasetables_sync_*"));
        // Serving an lm model with a server made over the temp folder throws.
        Assert.Throws<Exception>(() => new Modelserver(Path.GetTempPath(), true).ServeModel(Modelserver.model_type.lm, model));
    }

    [Fact]
    public void DecoderHooksTagWordsAndJudgePhrasePairs()
    {
        string dir = NewDir(), config = Path.Combine(dir, "pos.xml"), tags = Path.Combine(dir, "tags.txt");
        // Each language entry names its tag file and lists the words for DT, CC and PUNCT; only
        // the English entry has a tag file.
        File.WriteAllText(config, "<?xml version=\"1.0\"?><PosConfig><LangItems>" +
            "<OneLangInfo><Language>enu</Language><TagFile>" + tags + "</TagFile><DT>the a</DT><CC>and</CC><PUNCT>. ,</PUNCT></OneLangInfo>" +
            "<OneLangInfo><Language>deu</Language><DT>der die das</DT><CC>und</CC></OneLangInfo></LangItems></PosConfig>");
        File.WriteAllLines(tags, new[] { "house NN||1", "is VBZ||1", "small JJ||1", "$ $||1" });
        var hooks = new PhrasalDecoderHooks("DEU", "ENU");
        string[] words = "the house is small and very small . $".Split(' ');
        // Before Init, InsertTags returns the words unchanged, joined by spaces.
        Assert.Equal(string.Join(" ", words), hooks.InsertTags(words));
        hooks.Init(config);
        // Tags come from the word lists or from the tag file; a word in neither gets OOV, and "$"
        // comes out as DOLLAR.
        Assert.Equal("the||DT house||NN is||VBZ small||JJ and||CC very||OOV small||JJ .||PUNCT $||DOLLAR", hooks.InsertTags(words));

        Assert.True(hooks.IsGoodPhrasePair("das haus", "the house"));
        // One source word against six target words.
        Assert.False(hooks.IsGoodPhrasePair("das", "the house is very very small"));   // more than 5 times longer
        Assert.False(hooks.IsGoodPhrasePair("haus", "房子"));                          // another script
        Assert.Equal("I think I am", hooks.UpperCaseI("i think i am"));
        // pruning rules on numbers: the digits of a number must come across
        Assert.True(new PhrasePruningRules("1 2 .", "1 2").AllRulesPass());
        Assert.False(new PhrasePruningRules("12", "13").AllRulesPass());
    }

    [Fact]
    public void TreeletTablesAreGroupedCountedAndPruned()
    {
        // words | structure | words | structure | source count and joint count | where from (UTF-16, sorted by the first treelet)
        string dir = NewDir(), file = Path.Combine(dir, "treelets.txt");
        // Written as UTF-16 with "\n" endings; the malformed last line does not become a group.
        File.WriteAllText(file, string.Join("\n", new[]
        {
            "das | {1 1 das} | that | {1 1 that} | 1 1 | g.7",
            "das | {1 1 das} | the | {1 1 the} | 4 3 | f.1",
            "das | {1 1 das} | the | {1 1 the} | 4 3 | f.1",
            "das | {1 1 das} | the | {1 1 the} | 4 2 | f.2",
            "das | {1 1 das} | this | {1 1 this} | 1 1 | h.1",
            "haus | {1 1 haus} | house | {1 1 house} | 2 2 | f.3",
            "bad line",
        }) + "\n", Encoding.Unicode);
        var keepAll = new ALNparser(ALNparser.FileFormat.W_S_W_S_C_F, false, new ALNparser.TreeletPruner(SingletonPruningType.NONE, 0, false, false));
        var groups = keepAll.GetTreeletGroups(file).ToList();
        Assert.Equal(2, groups.Count);
        // Count1 sums the joint counts of the distinct lines: 1 + 3 + 2 + 1 = 7.
        Assert.Equal(7, groups[0].Count1);   // the repeated line counts once
        // "the" gathers joint counts 3 + 2 = 5 from its two distinct lines.
        Assert.Equal(new[] { "{1 1 that} 1", "{1 1 the} 5", "{1 1 this} 1" }, groups[0].listTreeletPairs.Select(p => p.treelet2.Structure + " " + p.JointCount));
        Assert.Equal(new[] { "f.1" }, groups[0].listTreeletPairs[1].FromList);
        // full pruning: after a pair seen 5 times, those seen once go
        var pruning = new ALNparser(ALNparser.FileFormat.W_S_W_S_C_F, false, new ALNparser.TreeletPruner(SingletonPruningType.NONE, 0, true, false));
        Assert.Equal(new[] { "{1 1 the}" }, pruning.GetTreeletGroups(file).First().listTreeletPairs.Select(p => p.treelet2.Structure));

        // the first pass counts each source treelet and writes the pairs the other way round
        string aln = Path.Combine(dir, "aln.txt"), pass1 = Path.Combine(dir, "pass1.txt");
        File.WriteAllText(aln, "das | {1 1 das} | the | {1 1 the} | f.1\ndas | {1 1 das} | the | {1 1 the} | f.2\ndas | {1 1 das} | that | {1 1 that} | g.7\n", Encoding.Unicode);
        ALNparser.CollateTreeletTable_Pass1(aln, pass1, true, false, false);
        // das is counted over all three input lines, so its count is 3. The two "the" lines merge
        // into a joint count of 2 that keeps f.1, and the output has target and source swapped.
        Assert.Equal(new[] { "the | {1 1 the} | das | {1 1 das} | 3 2 | f.1", "that | {1 1 that} | das | {1 1 das} | 3 1 | g.7" }, File.ReadAllLines(pass1));
    }

    [Fact]
    public void MalformedInputsAreRefused()
    {
        string dir = NewDir();
        // a server that no model is defined for
        string ini = Path.Combine(dir, "bad.ini");
        File.WriteAllLines(ini, new[] { "[Models]", "eng_lm = a,b,c,lm,e,f,g,eng.lm", "[Virtual_Model_Types_Definition]", "server1 = eng_lm, deu_lm" });
        // server1 names deu_lm, which no model defines, so the constructor throws.
        Assert.Throws<Exception>(() => new MTConfigIni(ini));
        // an alignment file is three lines a sentence pair
        string align = Path.Combine(dir, "align.txt");
        // Each sentence pair takes a "#" header, a sentence line and an alignment line; the second
        // block stops after two lines.
        File.WriteAllLines(align, new[] { "# 1", "a b", "NULL ({ }) x ({ 1 }) y ({ 2 })", "# 2", "c" });
        Assert.Equal("Immature end of alignment file!!", Assert.Throws<Exception>(() => PrunePhraseTable.GetSentenceCountFromAlign(align)).Message);
        File.AppendAllLines(align, new[] { "NULL ({ }) z ({ 1 })" });
        File.WriteAllLines(align + ".list", new[] { align + " 3", align });
        Assert.Equal(8, PrunePhraseTable.GetSentenceCountFromAlignList(align + ".list"));
        // phrase table lines without channels, or with impossible counts, are skipped
        Assert.Null(PhraseEnum.ParsePhraseLine("das ||| the"));
        // The counts column reads source, target and joint, as in "5 4 4" for das ||| the; a joint
        // count of 2 above counts of 1 is impossible, so the line is skipped.
        Assert.Null(PhraseEnum.ParsePhraseLine("das ||| the ||| 1 1 1 1 ||| 1 1 2"));
        // The orientation field "4:0" gives mono_Follows a count of 4.
        Assert.Equal(4, PhraseEnum.ParsePhraseLine("das ||| the ||| 1 0.8 0.5 0.5 ||| 5 4 4 ||| 4:0-0 ||| 4:0").sOrient[Orientation.mono_Follows]);
        Assert.Throws<Exception>(() => new OnePhrasePair("das ||| the ||| 1 1 1 1", new ParamPhraseExtraction()));
        Assert.Throws<Exception>(() => new CountFileLineParse("das ||| the ||| 3", new ParamPhraseExtraction()));
    }
}
