/*
 * Trains and checks word and phrase aligners on twelve German–English sentence pairs, written by
 * NewCorpusDir into a new temporary folder for each test. Because every pair has the same number
 * of words in the same order, a correct word alignment is the diagonal, and Links and Diagonal
 * turn alignments into sorted "source-target" strings so they can be compared as text. The ITG,
 * symmetrization and phrase evaluation tests build their small inputs by hand, and the corpus
 * split test writes its own word-id corpus and a binary t-table with WriteTTable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Common.MT.ITG;
using Common.MT.WordAlignment;
using Common.Text;
using Xunit;

// Common's word alignment on a dozen German-English sentence pairs: IBM Model 1, the HMM and paired HMM
// aligners, ITG phrase alignment, symmetrizing and scoring word alignments, and splitting a corpus for HMM training.
public class WordAlignmentTests
{
    /// <summary>
    /// German[i] translates English[i] word for word; "die" and "frau" occur only together.
    /// </summary>
    static readonly string[] German =
    {
        "das haus ist klein", "das haus ist gross", "das buch ist klein", "das buch ist gut", "ein haus", "ein buch",
        "der mann ist gut", "der mann liest das buch", "ein mann", "die frau liest ein buch", "die frau ist klein", "das haus ist alt",
    };
    static readonly string[] English =
    {
        "the house is small", "the house is big", "the book is small", "the book is good", "a house", "a book",
        "the man is good", "the man reads the book", "a man", "the woman reads a book", "the woman is small", "the house is old",
    };

    // a new folder holding the corpus as de.txt and en.txt
    static string NewCorpusDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "WordAlignmentTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, "de.txt"), German);
        File.WriteAllLines(Path.Combine(dir, "en.txt"), English);
        return dir;
    }

    /// <summary>
    /// Links in both directions, sorted by source and then target, as "s-t".
    /// </summary>
    static string Links(WordAlignedPair wap)
    {
        return string.Join(" ", wap.BidiNonNullAssociations.OrderBy(a => a.Source).ThenBy(a => a.Target).Select(a => a.Source + "-" + a.Target));
    }

    static string Diagonal(string sentence)
    {
        // "das haus ist klein" gives "0-0 1-1 2-2 3-3".
        return string.Join(" ", sentence.Split(' ').Select((w, i) => i + "-" + i));
    }

    [Fact]
    public void ModelOneLearnsTheWordPairs()
    {
        string dir = NewCorpusDir(), de = Path.Combine(dir, "de.txt"), en = Path.Combine(dir, "en.txt"), table = Path.Combine(dir, "m1.txt");
        ModelOne.ComputeModelOne(de, en, table, 10, 1e-4f, false);
        // "source target t(source | target)": the best source word of each English word
        var best = File.ReadLines(table).Select(l => l.Split(' '))
            .GroupBy(f => f[1], f => Tuple.Create(f[0], double.Parse(f[2], CultureInfo.InvariantCulture)))
            .ToDictionary(g => g.Key, g => g.OrderByDescending(t => t.Item2).First());
        // "the" pairs with das, its most frequent partner; "woman" is not checked, since die and
        // frau always occur together.
        var expected = new Dictionary<string, string> { { "the", "das" }, { "a", "ein" }, { "house", "haus" }, { "book", "buch" },
            { "man", "mann" }, { "is", "ist" }, { "small", "klein" }, { "big", "gross" }, { "good", "gut" }, { "old", "alt" }, { "reads", "liest" } };
        foreach (var kv in expected)
            Assert.Equal(kv.Value, best[kv.Key].Item1);
        Assert.True(best["house"].Item2 > 0.9 && best["a"].Item2 > 0.9);

        // the stored corpus is read again; one thread or three give the same table, and each EM step raises the likelihood
        var corpus = new ModelOneCorpus(de, en, table + ".corpus");
        var probs = new List<float>();
        foreach (int threads in new[] { 1, 3 })
        {
            // Each thread count starts from a fresh table: the first step uses the uniform model,
            // and the loop's `m = t` makes each later step use the table from the step before.
            var t = new BinarySearchTTableStorage(corpus);
            IWordTranslationModel m = new UniformWordTranslationModel();
            var logprobs = new List<double>();
            for (int i = 0; i < 5; i++, m = t)
                logprobs.Add(ModelOneCompute.Compute(m, t, corpus.Pairs(), corpus.SourceVocab, corpus.TargetVocab, 0f, 0.0, threads));
            // From the third step on, each log-likelihood must exceed the one before; the step out
            // of the uniform model is not compared.
            Assert.True(logprobs.Skip(2).Zip(logprobs.Skip(1), (b, a) => b > a).All(x => x));
            probs.Add(t.Prob(corpus.SourceVocab["buch"], corpus.TargetVocab["book"]));
        }
        Assert.True(probs[0] > 0.8);
        // One and three threads must give the same probability to five decimals.
        Assert.Equal(probs[0], probs[1], 5);
    }

    [Fact]
    public void HmmAlignsWordForWordAndReloads()
    {
        string dir = NewCorpusDir(), de = Path.Combine(dir, "de.txt"), en = Path.Combine(dir, "en.txt"), output = Path.Combine(dir, "hmm");
        HMMAligner hmm = HMMAligner.ComputeHMM(de, en, output, 5, 5, 0, 1e-4f, false, null);
        Assert.Equal(UpdateType.Exact, hmm.UpdateType);
        // A further iteration must not lower the value it returns.
        double before = hmm.Iterate(de, en, null, 1e-4, 1e-4f, false, null, 0.0);
        Assert.True(hmm.Iterate(de, en, null, 1e-4, 1e-4f, false, null, 0.0) >= before);

        hmm.AlignFile(de, en, output + ".align", 1e-4, 1e-4f);
        var alignments = WordAlignedPair.Alignments(output + ".align").ToList();
        Assert.Equal(12, alignments.Count);
        for (int i = 0; i < 12; i++)
        {
            Assert.Equal(German[i], alignments[i].SourceSentence.Trim());
            if (!German[i].StartsWith("die"))   // die / frau always come together: die goes to the null word
                Assert.Equal(Diagonal(German[i]), Links(alignments[i]));
        }
        // Pair 9 is "die frau liest ein buch": die (0) has no link, and the other words keep the
        // diagonal.
        Assert.Equal("1-1 2-2 3-3 4-4", Links(alignments[9]));

        // each English word's row of posteriors over the German words
        hmm.PosteriorsFile(de, en, output + ".post");
        // The four rows after the first four lines; each row starts with a label field, then one
        // posterior per German word.
        string[] rows = File.ReadAllLines(output + ".post").Skip(4).Take(4).ToArray();
        for (int j = 0; j < 4; j++)
        {
            double[] p = rows[j].Split('\t').Skip(1).Select(s => double.Parse(s)).ToArray();
            // The largest posterior of row j is at column j.
            Assert.Equal(j, Array.IndexOf(p, p.Max()));
        }

        hmm.SaveBinary(output + ".bin");
        var loaded = new HMMAligner(output + ".bin");
        loaded.AlignFile(de, en, output + ".align2", 1e-4, 1e-4f);
        // The model saved to binary and loaded again writes the same alignment file, byte for
        // byte.
        Assert.Equal(File.ReadAllText(output + ".align"), File.ReadAllText(output + ".align2"));
        // and trains on
        double reloaded = loaded.Iterate(de, en, null, 1e-4, 1e-4f, false, null, 0.0);
        // Training goes on from the loaded model and gives a finite negative log-likelihood.
        Assert.True(reloaded < 0 && !double.IsInfinity(reloaded));
    }

    [Fact]
    public void HmmIteratesOnThreadsButAlignsOnOne()
    {
        string dir = NewCorpusDir(), de = Path.Combine(dir, "de.txt"), en = Path.Combine(dir, "en.txt");
        HMMAligner one = HMMAligner.ComputeHMM(de, en, Path.Combine(dir, "one"), 3, 1, 0, 1e-4f, false, null);
        HMMAligner two = HMMAligner.ComputeHMM(de, en, Path.Combine(dir, "two"), 3, 1, 0, 1e-4f, false, null);
        // Two models trained alike must give the same value, to four decimals, when iterated on
        // one thread and on two.
        Assert.Equal(one.Iterate(de, en, null, 1e-4, 1e-4f, false, null, 0.0, 1), two.Iterate(de, en, null, 1e-4, 1e-4f, false, null, 0.0, 2), 4);
        // Writing alignments while iterating is refused with two threads.
        Assert.Throws<ArgumentException>(() => two.Iterate(de, en, Path.Combine(dir, "out"), 1e-4, 1e-4f, true, null, 0.0, 2));
        // on one thread, the alignment of each pair is written as AlignFile writes it
        one.Iterate(de, en, Path.Combine(dir, "out"), 1e-4, 1e-4f, true, null, 0.0);
        // The written file holds one alignment per German sentence, in corpus order.
        Assert.Equal(German, WordAlignedPair.Alignments(Path.Combine(dir, "out")).Select(a => a.SourceSentence.Trim()));
    }

    [Fact]
    public void PairedHmmsAlignBothWays()
    {
        string dir = NewCorpusDir(), de = Path.Combine(dir, "de.txt"), en = Path.Combine(dir, "en.txt");
        // The Model 1 tables of both directions are written: fore pairs haus with house, back the
        // reverse.
        var hmms = PairedHMMAligner.PairHMM(de, en, Path.Combine(dir, "fore.m1"), Path.Combine(dir, "back.m1"), 5, 5, 1e-4f, true, 1);
        Assert.Contains("haus house ", File.ReadAllText(Path.Combine(dir, "fore.m1")));
        Assert.Contains("house haus ", File.ReadAllText(Path.Combine(dir, "back.m1")));

        string output = Path.Combine(dir, "paired.align");
        PairedHMMAligner.PairedAlignFile(de, en, output, 1e-4, hmms.First, hmms.Second, true);
        var alignments = WordAlignedPair.Alignments(output).ToList();
        // the two directions agree, die and the included
        for (int i = 0; i < 12; i++)
        {
            Assert.Equal(Diagonal(German[i]), Links(alignments[i]));
            // Every English word has a Backward association.
            Assert.Equal(English[i].Split(' ').Length, alignments[i].Associations.Count(a => a.Type == WordAlignedPair.AssociationType.Backward));
        }
    }

    [Fact]
    public void ItgPhraseAlignerLearnsWordAndPhrasePairs()
    {
        string dir = NewCorpusDir(), de = Path.Combine(dir, "de.txt"), en = Path.Combine(dir, "en.txt");
        string gold = Path.Combine(dir, "gold.txt");
        // Gold format: tab-separated SRC and TGT words, the phrase count, then each phrase as
        // source start, source end, target start, target end (ends exclusive), and "===" to close
        // the entry; here das haus/the house and ist klein/is small.
        File.WriteAllText(gold, "SRC:\tdas\thaus\tist\tklein\nTGT:\tthe\thouse\tis\tsmall\nPhrases:\t2\n\t0\t2\t0\t2\n\t2\t4\t2\t4\n===\n");

        // one word a phrase: word pairs
        PhraseAligner.Train(de, en, Path.Combine(dir, "words"), 2, 1e-6, "Joint", false, 1e-3, 1, 1, 0.0, false, gold);
        string[] aligned = File.ReadAllLines(Path.Combine(dir, "words.joint_align_2"));
        // The first line starts with "@@VC="; the next holds the first pair's alignment.
        Assert.StartsWith("@@VC=", aligned[0]);
        foreach (string pair in new[] { "das ==> the", "haus ==> house", "ist ==> is", "klein ==> small" })
            Assert.Contains(pair, aligned[1]);
        // Each line is "prob ||| source ||| target", keyed here as "source / target".
        var table = File.ReadLines(Path.Combine(dir, "words.joint_probs_2")).Select(l => l.Split(new[] { " ||| " }, StringSplitOptions.None))
            .ToDictionary(f => f[1] + " / " + f[2], f => double.Parse(f[0], CultureInfo.InvariantCulture));
        Assert.True(table["buch / book"] > 0.1 && table["ist / is"] > 0.1);
        // Among buch's entries, book has the highest probability.
        Assert.True(table.Where(kv => kv.Key.StartsWith("buch /")).OrderByDescending(kv => kv.Value).First().Key == "buch / book");

        // up to two words a phrase, monotone: the joint model takes the two-word pairs
        PhraseAligner.Train(de, en, Path.Combine(dir, "phrases"), 2, 1e-6, "Joint", true, 1e-3, 2, 2, 0.0, true, null);
        aligned = File.ReadAllLines(Path.Combine(dir, "phrases.joint_align_2"));
        // With phrases of up to two words, the first pair splits into the two gold phrases.
        Assert.Contains("das haus ==> the house", aligned[1]);
        Assert.Contains("ist klein ==> is small", aligned[1]);
    }

    [Fact]
    public void ItgViterbiParseSwapsCrossedWords()
    {
        // "x y" against "Y X": the crossed word pairs are likely, the straight ones not
        var chart = new ItgChart<double>(2, 2, 3, 0.0);
        // Cells are indexed by source span, then target span, ends exclusive: x against X and y
        // against Y are the crossed pairs.
        chart[0, 1, 1, 2, 0] = 0.9;
        chart[1, 2, 0, 1, 0] = 0.8;
        chart[0, 1, 0, 1, 0] = chart[1, 2, 1, 2, 0] = 0.05;
        // The whole pair as one phrase is very unlikely.
        chart[0, 2, 0, 2, 0] = 0.001;
        double cost;
        // The swap costs ln 0.3 + ln 0.27 + ln 0.24 ≈ −1.204 − 1.309 − 1.427 ≈ −3.940, far better
        // than using the whole cell.
        ItgTree tree = ItgTree.ViterbiParse(chart, 0.3, 0.3, 0.3, out cost);
        Assert.Equal(ItgTree.NodeType.Swap, tree.Type);
        Assert.Equal(Math.Log(0.3) + Math.Log(0.3 * 0.9) + Math.Log(0.3 * 0.8), cost, 9);
        var vocab = new Vocab(false);
        PhraseAlignment pa = tree.Alignment(new List<int> { vocab["x"], vocab["y"] }, new List<int> { vocab["Y"], vocab["X"] }, vocab, vocab);
        // x takes target span [1,2) and y takes [0,1).
        Assert.Equal(new[] { new PhraseAlignment.Bracket(0, 1, 1, 2), new PhraseAlignment.Bracket(1, 2, 0, 1) }, pa.Brackets);
        Assert.True(pa.IsWellFormed);

        // a monotone parse cannot cross: the straight pairs beat the whole
        tree = ItgTree.ViterbiParseMonotone(chart, 1.0, 1.0, out cost);
        Assert.Equal(ItgTree.NodeType.Concat, tree.Type);
        // With weights of 1.0 the two straight cells give ln 0.0025 ≈ −5.99, which beats the whole
        // cell's ln 0.001 ≈ −6.91.
        Assert.Equal(Math.Log(0.05 * 0.05), cost, 9);
    }

    [Fact]
    public void SymmetrizationCombinesTheTwoDirections()
    {
        // A B C / a b c: forward links C to b, backward links c to C
        var fore = WordAlignedPair.FromEuroparlFormat("A B C", "a b c", "0-0 1-1 2-1");
        var back = WordAlignedPair.FromEuroparlFormat("a b c", "A B C", "0-0 1-1 2-2");
        // In A B C terms, back's links are 0-0, 1-1 and 2-2, so only 0-0 and 1-1 are shared.
        Assert.Equal("0-0 1-1", Links(WordAlignedPair.Intersection(fore, back)));
        // Here the union and grow-diag-final both keep all four links.
        Assert.Equal("0-0 1-1 2-1 2-2", Links(WordAlignedPair.Union(fore, back)));
        Assert.Equal("0-0 1-1 2-1 2-2", Links(WordAlignedPair.GrowDiagFinal(fore, back)));
        // Och and Ney's refined method adds C-b (a neighbor in a line) but not C-c (it would make a block)
        WordAlignedPair refined = WordAlignedPair.Refined(fore, back);
        Assert.Equal("0-0 1-1 2-1", Links(refined));
        Assert.Equal("0-0 1-1 2-1", Links(WordAlignedPair.Symmetrize(fore, back, WordAlignedPair.SymmetrizationAlgorithm.Refined)));
        // Backward keeps only the backward direction's links.
        Assert.Equal("0-0 1-1 2-2", Links(WordAlignedPair.Symmetrize(fore, back, WordAlignedPair.SymmetrizationAlgorithm.Backward)));

        // written and read back with the forward and backward links
        var sw = new StringWriter();
        refined.WriteAlignment(sw);
        // Only the exact text of b's line is checked.
        Assert.Contains("b ({ 2 3 / 2 3 / 2 })", sw.ToString());
        WordAlignedPair read = WordAlignedPair.ReadAlignment(new StringReader(sw.ToString()));
        Assert.Equal("0-0 1-1 2-1", Links(read));
        // Reading back keeps every association, not only the bidirectional ones that Links shows.
        Assert.Equal(refined.Associations.Count, read.Associations.Count);

        var eval = new WordAlignedPair.Eval();
        read.EvaluateAlignment(WordAlignedPair.FromEuroparlFormat("A B C", "a b c", "0-0 1-1 2-2"), eval);
        // Two of the three links (0-0, 1-1) are in the gold, giving 2/3; with every gold link
        // sure, AER is 1 − (2 + 2)/(3 + 3) = 1/3.
        Assert.Equal(2.0 / 3, eval.Precision(), 9);
        Assert.Equal(1.0 / 3, eval.AER(), 9);

        // OldCombDiag throws NotImplementedException.
        Assert.Throws<NotImplementedException>(() => WordAlignedPair.Symmetrize(fore, back, WordAlignedPair.SymmetrizationAlgorithm.OldCombDiag));
        // Passing the same direction twice throws.
        Assert.Throws<Exception>(() => WordAlignedPair.GrowDiagFinal(fore, fore));
    }

    [Fact]
    public void PhraseAlignmentEvalScoresAgainstGold()
    {
        var refined = WordAlignedPair.Refined(WordAlignedPair.FromEuroparlFormat("A B C", "a b c", "0-0 1-1 2-1"),
            WordAlignedPair.FromEuroparlFormat("a b c", "A B C", "0-0 1-1 2-2"));
        // the sure links make the phrases A-a and B C-b; c is left alone
        var candidate = new PhraseAlignment(refined);
        // Brackets are source start, source end, target start, target end: c alone makes an empty
        // source span, A-a one bracket, and B C with b another.
        Assert.Equal(new[] { new PhraseAlignment.Bracket(0, 0, 2, 3), new PhraseAlignment.Bracket(0, 1, 0, 1), new PhraseAlignment.Bracket(1, 3, 1, 2) },
            candidate.Brackets);
        Assert.False(candidate.IsWellFormed);

        // Gold has three one-word phrases.
        var gold = PhraseAlignment.Enum(WriteGold("SRC:\tA\tB\tC", "TGT:\ta\tb\tc", "Phrases:\t3", "\t0\t1\t0\t1", "\t1\t2\t1\t2", "\t2\t3\t2\t3", "===")).Single();
        PhraseAlignment.Eval eval = candidate.Compare(gold);
        Assert.Equal(3, eval.CandidateNumbers.Total);
        Assert.Equal(new[] { 1, 0, 1, 1 }, new[] { eval.CandidateNumbers.Agree, eval.CandidateNumbers.Subsumed, eval.CandidateNumbers.Overlapped, eval.CandidateNumbers.Disagreed });
        Assert.Equal(new[] { 1, 1, 0, 1 }, new[] { eval.ReferenceNumbers.Agree, eval.ReferenceNumbers.Subsumed, eval.ReferenceNumbers.Overlapped, eval.ReferenceNumbers.Disagreed });
        // One of the three candidate brackets agrees, so precision is 1/3.
        Assert.Equal(1.0 / 3, eval.Precision, 9);
        // Gold against itself scores an F-measure of 1.
        Assert.Equal(1.0, gold.Compare(gold).FMeasure, 9);

        // A "SOURCE:" header in place of "SRC:" throws; ToList forces the file to be read.
        Assert.Throws<Exception>(() => PhraseAlignment.Enum(WriteGold("SOURCE:\tA", "TGT:\ta", "Phrases:\t0", "===")).ToList());
    }

    /// <summary>
    /// Writes the lines to a new temporary file and returns its path.
    /// </summary>
    static string WriteGold(params string[] lines)
    {
        string file = Path.GetTempFileName();
        File.WriteAllLines(file, lines);
        return file;
    }

    [Fact]
    public void SplitDataForHMMWDSplitsEvenlyOrByScore()
    {
        string dir = NewCorpusDir(), corpus = Path.Combine(dir, "corpus.snt"), ttable = Path.Combine(dir, "ttable.bin");
        // a count line, then the source and target word ids of each pair: 2 3 / 10, 2 4 / 11, 2 5 / 12, ...
        File.WriteAllText(corpus, string.Concat(Enumerable.Range(0, 12).Select(i => string.Format("1\n2 {0}\n{1}\n", 3 + i % 3, 10 + i % 3))));
        Func<string, string[]> targets = file => File.ReadAllLines(file).Where((l, i) => i % 3 == 2).Select(l => l.Trim()).ToArray();

        string plain = Path.Combine(dir, "plain");
        Directory.CreateDirectory(plain);
        // No t-table: 12 pairs split evenly, 4 to each of 3 parts.
        new SplitDataForHMMWD().DoSplit(corpus, plain, 3, null, 0, 0, false);
        for (int part = 0; part < 3; part++)
        {
            Assert.Equal(4, targets(Path.Combine(plain, "fore." + part + ".corpus")).Length);
            // Each back file swaps the sides: its target lines are the fore file's source lines.
            Assert.Equal(File.ReadAllLines(Path.Combine(plain, "fore." + part + ".corpus")).Where((l, i) => i % 3 == 1),
                File.ReadAllLines(Path.Combine(plain, "back." + part + ".corpus")).Where((l, i) => i % 3 == 2));
        }

        // the binary t-table BinTTableReader reads: t(3 | 10) = t(4 | 11) = 0.9, t(2 | 10, 11, 12) = 0.1, so the pairs
        // with 12 score lowest: the best quarter goes to every part, the worst quarter to none
        WriteTTable(ttable, "BEGIN_TTABLE2");
        string scored = Path.Combine(dir, "scored");
        Directory.CreateDirectory(scored);
        // A quarter at each end: the best 3 pairs go to every part (9 entries), the worst 3 to
        // none, and the middle 6 split two to a part, giving 15.
        new SplitDataForHMMWD().DoSplit(corpus, scored, 3, ttable, 0.25, 0.25, true);
        var parts = Enumerable.Range(0, 3).Select(part => targets(Path.Combine(scored, "fore." + part + ".corpus"))).ToList();
        Assert.All(parts, p => Assert.Equal(new[] { "10", "11", "10" }, p.Take(3)));
        Assert.Equal(15, parts.Sum(p => p.Length));
        // Three of the four pairs with 12 are in the worst quarter, so one remains.
        Assert.Equal(1, parts.Sum(p => p.Count(t => t == "12")));

        WriteTTable(ttable + "1", "BEGIN_TTABLE1");
        // A table whose header reads BEGIN_TTABLE1 is rejected.
        Assert.Throws<Exception>(() => new SplitDataForHMMWD().DoSplit(corpus, scored, 3, ttable + "1", 0.25, 0.25, true));
    }

    static void WriteTTable(string file, string verifier)
    {
        using (var bw = new BinaryWriter(File.Create(file)))
        {
            // The header is written as UTF-16 bytes, followed by a short zero and two ints.
            bw.Write(Encoding.Unicode.GetBytes(verifier));
            bw.Write((short)0);
            bw.Write(5);
            bw.Write(0);
            for (int src = 0; src < 5; src++)
            {
                // each source word's targets, the ids as differences of 7 bits a byte, then the log probabilities
                int[] tgts = src == 2 ? new[] { 10, 11, 12 } : src > 2 ? new[] { 7 + src } : new int[0];
                bw.Write(src);
                bw.Write(tgts.Length);
                // A source with no targets has its id and a count of 0 and nothing more.
                if (tgts.Length == 0)
                    continue;
                bw.Write(tgts.Length);
                for (int i = 0; i < tgts.Length; i++)
                    bw.Write((byte)(tgts[i] - (i == 0 ? 0 : tgts[i - 1])));
                foreach (int t in tgts)
                    bw.Write((float)Math.Log(src == 2 ? 0.1 : 0.9));
            }
            // −1 ends the table.
            bw.Write(-1);
        }
    }
}
