using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Common.Collections;
using Common.IO;
using Common.LanguageModeling;
using Common.Text;
using Common.Utils;
using Xunit;
using static TestFiles;

// Language modeling: training n-gram models and writing them out, ARPA models and the scores of
// sentences, n-gram counts, sampling, ordering words, and the native, remote and cached models.
public class LanguageModelingTests
{
    static readonly string Bin = Path.GetDirectoryName(typeof(LanguageModelingTests).Assembly.Location);

    static readonly string[] Sentences =
    {
        "the cat sat on the mat", "the dog sat on the rug", "a cat ate the fish", "the dog ate a bone",
        "the cat saw the dog", "a dog saw the cat", "the fish swam in the pond", "the cat sat in the sun",
        "a dog ran in the park", "the dog ran to the cat", "the cat ran to the mat", "a fish swam to the rug",
    };

    const string Sentence = "the cat sat on the mat";

    static readonly Lazy<string> Corpus = new Lazy<string>(() => NewFile(Sentences));

    // the bigram model of the corpus in the ARPA format, and the vocab file of its words that the binary
    // model and the LM server read: the unknown word, then the 1-grams in order
    static readonly Lazy<string> Arpa = new Lazy<string>(() =>
    {
        var lm = new LanguageModel(new Vocab(), 2);
        lm.TrainFromFile(Corpus.Value);
        string arpa = Path.GetTempFileName();
        lm.ToArpa(arpa);
        File.WriteAllLines(arpa + ".vocab", new[] { "<UNK>" }.Concat(ArpaLines(arpa, 1).Select(l => l[1])));
        return arpa;
    });

    static IEnumerable<string[]> ArpaLines(string arpa, int n) =>
        File.ReadLines(arpa).SkipWhile(l => l != "\\" + n + "-grams:").Skip(1).TakeWhile(l => l.Trim() != "").Select(l => l.Split('\t'));

    // log10 prob (field 0) or backoff (field 2) of an n-gram, as the ARPA file has it
    static double ArpaValue(string ngram, int field = 0) =>
        double.Parse(ArpaLines(Arpa.Value, ngram.Split(' ').Length).Single(l => l[1] == ngram)[field]);

    static double Log10Score(ILanguageModel lm, string sentence) =>
        LanguageModelUtils.SentenceLogprob(lm, WhitespaceTokenize.Tokens(sentence));

    [Fact]
    public void TrainsModelsAndWritesThemOut()
    {
        var lm = new LanguageModel(new Vocab(), 2);
        lm.TrainFromFile(Corpus.Value);
        string arpa = Path.GetTempFileName();
        lm.ToArpa(arpa);
        string[] lines = File.ReadAllLines(arpa);
        Assert.Equal(new[] { "\\data\\", "ngram 1=21", "ngram 2=44", "", "\\1-grams:" }, lines.Take(5));
        Assert.Equal("\\end\\", lines.Last());
        // 19 words, <s> and </s>; each line's prob is the model's
        Assert.Equal(21, ArpaLines(arpa, 1).Count());
        Assert.Equal(Math.Log10(lm.NGramProbability(new[] { "the", "cat" })), ArpaValue("the cat"), 7);
        Assert.Equal(Math.Log10(lm.NGramProbability(new[] { "cat" })), ArpaValue("cat"), 7);

        // (6 - 0.7) / 19 + backoff(the) * p(cat): "the" is followed 19 times by 8 different words
        double pCat = lm.NGramProbability(new[] { "cat" });
        Assert.Equal((6 - 0.7) / 19 + 8 * 0.7 / 19 * pCat, lm.NGramProbability(new[] { "the", "cat" }), 10);

        // the binary model reads back with the same probabilities
        string bin = Path.GetTempFileName();
        using (var sb = new SerializationBuffer(bin, FileAccess.Write))
            lm.SaveBinary(sb);
        using (var sb = new SerializationBuffer(bin, FileAccess.Read))
        {
            var back = new LanguageModel(sb, lm.Vocab);
            Assert.Equal(2, back.NGramOrder);
            Assert.Equal(lm.NGramProbability(new[] { "the", "cat" }), back.NGramProbability(new[] { "the", "cat" }));
        }

        // the list-trie model smooths as LanguageModel does, and saves its vocab, trie and counts, which read back with the same probabilities
        var lt = new LanguageModelListTrie { Order = 2 };
        lt.TrainFromFile(Corpus.Value);
        Assert.Equal(lm.NGramProbability(new[] { "the", "cat" }), lt.NGramProbability(new[] { "the", "cat" }), 10);
        Assert.Equal(lm.NGramProbability(new[] { "cat", "mat" }), lt.NGramProbability(new[] { "cat", "mat" }), 10);
        string saved = Path.GetTempFileName();
        lt.SaveLM(saved);
        string[] rgs = File.ReadAllLines(saved);
        Assert.Equal("22", rgs[0]);
        Assert.Equal(new[] { "<UNK>", "<s>", "</s>", "the", "cat" }, rgs.Skip(1).Take(5));
        // after the trie, the number of nodes and a line of counts (n-gram, context, distinct next words) for each
        int nodes = Enumerable.Reverse(rgs).TakeWhile(l => l.Split(' ').Length == 3).Count();
        Assert.Equal(nodes.ToString(), rgs[rgs.Length - 1 - nodes]);
        Assert.Equal(66, nodes); // the root, 21 words and 44 bigrams
        var loaded = new LanguageModelListTrie { Order = 2 };
        loaded.LoadLM(saved);
        Assert.Equal(lt.NGramProbability(new[] { "the", "cat" }), loaded.NGramProbability(new[] { "the", "cat" }), 10);
        Assert.Equal(lt.NGramProbability(new[] { "cat", "mat" }), loaded.NGramProbability(new[] { "cat", "mat" }), 10);
    }

    [Fact]
    public void ScoresSentencesWithAnArpaModel()
    {
        var lm = new ArpaLM(Arpa.Value);
        Assert.Equal(2, lm.NGramOrder);
        Assert.Equal(-0.54112731, Math.Log10(lm.NGramProbability(new[] { "the", "cat" })), 6);
        // no bigram "cat mat", nor "to bone" (the last word's backoff): backoff + unigram
        Assert.Equal(-0.30103 - 2.16633122, Math.Log10(lm.NGramProbability(new[] { "cat", "mat" })), 6);
        Assert.Equal(ArpaValue("to", 2) + ArpaValue("bone"), Math.Log10(lm.NGramProbability(new[] { "to", "bone" })), 6);

        // the sentence: its six bigrams and </s>, as the trainer scores it
        var trainer = new LanguageModel(new Vocab(), 2);
        trainer.TrainFromFile(Corpus.Value);
        string[] w = ("<s> " + Sentence + " </s>").Split(' ');
        double byHand = Enumerable.Range(1, w.Length - 1).Sum(i => ArpaValue(w[i - 1] + " " + w[i]));
        Assert.Equal(byHand, Log10Score(lm, Sentence), 6);
        Assert.Equal(Log10Score(trainer, Sentence), Log10Score(lm, Sentence), 6);

        // an unknown word: the context's backoff, 1e-99 and the OOV penalty
        Assert.True(lm.IsTokenOOV("zebra"));
        Assert.False(lm.IsTokenOOV("cat"));
        Assert.Equal(ArpaValue("the", 2) - 99, Math.Log10(lm.NGramProbability(new[] { "the", "zebra" })), 6);
        lm.OOVPenalty = 1e-3;
        Assert.Equal(ArpaValue("the", 2) - 102, Math.Log10(lm.NGramProbability(new[] { "the", "zebra" })), 6);

        // the perplexity of a file, over its words and each line's </s>; LMTests counts only the words
        string test = NewFile(Sentence, "a dog ate the fish");
        var other = new ArpaLM(Arpa.Value);
        double total = Log10Score(other, Sentence) + Log10Score(other, "a dog ate the fish");
        Assert.Equal(Math.Pow(10, -total / 13), LanguageModelUtils.FilePerplexity(other, test), 6);
        var log = new StringBuilder();
        Logger.LogEvent onLog = s => { lock (log) log.Append(s); };
        Logger.OnLog += onLog;
        try
        {
            LMTests.CalcPerp(Arpa.Value, test);
        }
        finally
        {
            Logger.OnLog -= onLog;
        }
        string perplexity = log.ToString().Split('\n').Single(l => l.Contains("|Perplexity: "));
        Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d+\t\|Perplexity: ", perplexity);
        Assert.Equal(Math.Pow(10, -total / 11), double.Parse(perplexity.Substring(perplexity.IndexOf(": ") + 2)), 6);
    }

    [Fact]
    public void ArpaModelsMustBeWhole()
    {
        Assert.Equal("Empty or invalid arpa file!", Assert.Throws<Exception>(() => new ArpaLM(NewFile("ngram 1=2"))).Message);
        string cut = NewFile(File.ReadLines(Arpa.Value).Take(20).ToArray());
        Assert.Throws<Exception>(() => new ArpaLM(cut));
        Assert.Throws<Exception>(() => new ArpaLMSampler(cut, 1));
        string wrongCount = NewFile(File.ReadLines(Arpa.Value).Select(l => l == "ngram 2=44" ? "ngram 3=44" : l).ToArray());
        Assert.Equal("Expecting 2-grams; instead got 3", Assert.Throws<Exception>(() => new ArpaLM(wrongCount)).Message);
    }

    // GatherCounts keeps the vocab it numbers the words with
    class Counts : GatherCounts
    {
        public Counts(string sIn, string sOut, int n) : base(sIn, sOut, n) { }
        public IVocab Vocab => m_vocab;
    }

    static int ReadVarInt(Stream s)
    {
        int b = s.ReadByte();
        if (b == 254)
            return -ReadVarInt(s);
        if (b < 128)
            return b;
        if (b < 192)
            return ((b & 63) << 8) | s.ReadByte();
        return ((b & 63) << 16) | (s.ReadByte() << 8) | s.ReadByte();
    }

    // the n-grams of a counts file: each n-gram shares a prefix with the one before, then a difference
    // of ids, the rest of its ids and its count
    static Dictionary<string, int> ReadCounts(string file, IVocab v, int n)
    {
        var counts = new Dictionary<string, int>();
        var prev = new int[n];
        using (var fs = File.OpenRead(file))
        {
            while (fs.Position < fs.Length)
            {
                int shared = ReadVarInt(fs);
                var cur = (int[])prev.Clone();
                cur[shared] += ReadVarInt(fs);
                for (int j = shared + 1; j < n; j++)
                    cur[j] = ReadVarInt(fs);
                counts.Add(VocabUtils.Untokenize(cur, v), ReadVarInt(fs));
                prev = cur;
            }
        }
        return counts;
    }

    [Fact]
    public void CountsTheNGramsOfAFile()
    {
        string output = Path.GetTempFileName();
        var bigrams = ReadCounts(output, new Counts(Corpus.Value, output, 2).Vocab, 2);
        Assert.Equal(44, bigrams.Count);
        Assert.Equal(80, bigrams.Values.Sum()); // 68 words and 12 </s>
        Assert.Equal(6, bigrams["the cat"]);
        Assert.Equal(8, bigrams["<s> the"]);
        Assert.Equal(2, bigrams["mat </s>"]);
        Assert.DoesNotContain("</s> <s>", bigrams.Keys);

        var trigrams = ReadCounts(output, new Counts(Corpus.Value, output, 3).Vocab, 3);
        Assert.Equal(12, trigrams.Where(kv => kv.Key.StartsWith("<s> <s> ")).Sum(kv => kv.Value));
        Assert.Equal(2, trigrams["the cat sat"]);
        var unigrams = ReadCounts(output, new Counts(Corpus.Value, output, 1).Vocab, 1);
        Assert.Equal(20, unigrams.Count);
        Assert.Equal(19, unigrams["the"]);
    }

    [Fact]
    public void SamplesSentencesOfTheModelsWords()
    {
        var words = new HashSet<string>(Sentences.SelectMany(s => s.Split(' ')));
        var sampler = new ArpaLMSampler(Arpa.Value, 7);
        var sampled = Enumerable.Range(0, 200).Select(_ => string.Join(" ", sampler.GenerateSentence().Select(i => sampler.Vocab[i]))).ToList();
        Assert.All(sampled, s => Assert.All(s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), t => Assert.Contains(t, words)));
        // most start as the corpus does (p(the|<s>) + p(a|<s>) is 0.9), and many are corpus sentences
        Assert.InRange(sampled.Count(s => s.StartsWith("the ") || s.StartsWith("a ")), 160, 200);
        Assert.Contains(sampled, s => Sentences.Contains(s));
        var again = new ArpaLMSampler(Arpa.Value, 7);
        Assert.Equal(sampled.Take(10), Enumerable.Range(0, 10).Select(_ => string.Join(" ", again.GenerateSentence().Select(i => again.Vocab[i]))));
    }

    [Fact]
    public void OrdersShuffledWordsAsTheModelWould()
    {
        var lm = new ArpaLM(Arpa.Value);
        var search = new OrderingBeamSearch(lm);
        foreach (string shuffled in new[] { "cat the mat on sat the", "dog the ate bone a" })
        {
            int[] toks = VocabUtils.TokenizeToArray(shuffled, lm.Vocab);
            List<OrderingBeamSearch.Candidate> best = search.BestOrderings(toks, null);
            Assert.Equal(100, best.Count);
            Assert.True(best.Zip(best.Skip(1), (a, b) => a.Score >= b.Score).All(b => b));
            Assert.Equal(shuffled.Split(' ').OrderBy(s => s), best[0].TargetString.Split(' ').OrderBy(s => s));
            List<OrderingBeamSearch.Candidate> worst = search.BestOrderings(toks, new OrderingBeamSearch.AntiComparer<OrderingBeamSearch.Candidate>());
            Assert.True(worst[0].Score <= best.Last().Score && worst[0].Score < best[0].Score);
        }
        int[] rgi = VocabUtils.TokenizeToArray("cat the mat on sat the", lm.Vocab);
        Assert.Equal(Sentence, search.BestOrderings(rgi, null)[0].TargetString);
        Assert.Equal("the dog ate a bone", search.BestOrderings(VocabUtils.TokenizeToArray("dog the ate bone a", lm.Vocab), null)[0].TargetString);
        // the score of a whole ordering is its log10 prob, without </s>
        var c = search.BestOrderings(rgi, null)[0];
        Assert.Equal(Log10Score(lm, Sentence) - ArpaValue("mat </s>"), c.Score, 5);
        Assert.True(c.Complete);
    }

    [Fact]
    public void NativeModelsScoreAsTheArpaModel()
    {
        var arpaLM = new ArpaLM(Arpa.Value);
        double expected = Log10Score(arpaLM, Sentence);

        // ids of the caller's vocab, mapped onto the binary model's vocab file
        var v = new Vocab();
        int[] ids = VocabUtils.TokenizeToArray(Sentence + " zebra", v);
        using (var lm = new BinaryLM(Arpa.Value, 2, Arpa.Value + ".vocab", v))
        {
            Assert.Equal(2, lm.NGramOrder);
            Assert.Equal(expected, LanguageModelUtils.SentenceLogprob(lm, ids.Take(6)), 5);
            Assert.Equal(expected, Log10Score(lm, Sentence), 5);
            lm.OOVPenalty = 1e-3;
            Assert.Equal(ArpaValue("the", 2) - 102, Math.Log10(lm.NGramProbability(new[] { v["the"], v["zebra"] })), 5);
        }

        var v2 = new Vocab();
        int[] ids2 = VocabUtils.TokenizeToArray(Sentence + " zebra", v2);
        using (var lm = new ModelWrapLM(Arpa.Value, null, true, 2, 0.7, v2, true, "</s>"))
        {
            Assert.Equal(expected, LanguageModelUtils.SentenceLogprob(lm, ids2.Take(6)), 5);
            Assert.Equal(expected, LanguageModelUtils.SentenceLogprob(lm, ids2.Take(6), true), 5);
            Assert.Equal(expected, Log10Score(lm, Sentence), 5);
            Assert.Equal(1.0, lm.OOVPenalty);
            lm.OOVPenalty = 1e-3;
            Assert.Equal(ArpaValue("the", 2) - 102, Math.Log10(lm.NGramProbability(new[] { v2["the"], v2["zebra"] })), 5);
            Assert.Equal(1, lm.LongestKnownContextSuffix(new[] { v2["the"], v2["cat"] }));
            // in bulk, as log probs
            double[] logprobs;
            lm.bulkLoad(new List<string[]> { new[] { "the", "cat" }, new[] { "cat", "mat" } }, out logprobs);
            Assert.Equal(new[] { ArpaValue("the cat"), ArpaValue("cat", 2) + ArpaValue("mat") }, logprobs.Select(d => d / Math.Log(10)), new Tolerance(1e-6));
        }

        // a model that can't be loaded
        Assert.Throws<ModelException>(() => new ModelWrapLM(Arpa.Value + ".missing", null, true, 2, 0.7, new Vocab(), true, "</s>"));
        var remote = Assert.Throws<ModelException>(() => new ModelWrapLM("lm@127.0.0.1:1", "tokmap", false, 2, 0.7, new Vocab(), true, "</s>"));
        Assert.Contains("from server 127.0.0.1:1", remote.Message);
        Assert.NotEqual(0, remote.ErrorCode);
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // the LM server over the ARPA model, on a free port, in NetworkLM's protocol mode
    static Process StartServer(string mode, out int port)
    {
        port = FreePort();
        var server = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" -lm \"{1}\" -vocab \"{1}.vocab\" -mode {2} -port {3}",
            Path.Combine(Bin, "LMServer.exe"), Arpa.Value, mode, port)) { UseShellExecute = false, RedirectStandardOutput = true });
        Assert.Equal("listening on 127.0.0.1:" + port, server.StandardOutput.ReadLine());
        return server;
    }

    [Fact]
    public void TheLMServerScoresAsTheArpaModel()
    {
        double expected = Log10Score(new ArpaLM(Arpa.Value), Sentence);
        foreach (string mode in new[] { "text", "bin", "batch" })
        {
            int port;
            Process server = StartServer(mode, out port);
            try
            {
                var v = new Vocab();
                using (var lm = new NetworkLM(port, "127.0.0.1", 2, v, mode != "text", mode == "batch", Arpa.Value + ".vocab"))
                {
                    Assert.Equal(expected, Log10Score(lm, Sentence), 5);
                    Assert.Equal(ArpaValue("the", 2) - 99, Math.Log10(lm.NGramProbability(new[] { "the", "zebra" })), 5);
                    Assert.Equal(mode == "batch", lm.canBulk);
                    if (mode != "batch")
                        continue;
                    // many n-grams at once: past 16 they go compressed; the cache asks for them in bulk
                    int[] ids = VocabUtils.TokenizeToArray(Sentence, v);
                    var ngrams = Enumerable.Range(0, 20).Select(i => new[] { ids[i % 6], ids[(i + 1) % 6] }).ToList();
                    double[] logprobs;
                    lm.bulkLoad(ngrams, out logprobs);
                    Assert.Equal(ngrams.Select(ng => Math.Log10(lm.NGramProbability(ng))), logprobs.Select(d => d / Math.Log(10)), new Tolerance(1e-5));
                    using (var cache = new LanguageModelCache(lm, false))
                    {
                        Assert.True(cache.canBulk);
                        double[] cached;
                        cache.bulkLoad(ngrams, out cached);
                        Assert.Equal(logprobs, cached);
                    }
                }
            }
            finally
            {
                server.Kill();
                server.WaitForExit();
            }
        }

        Assert.Equal("Could not initialize LMClient",
            Assert.Throws<Exception>(() => new NetworkLM(FreePort(), "127.0.0.1", 2, new Vocab(), false, false, null)).Message);
        Assert.Equal("Batch text-mode protocol is not supported.",
            Assert.Throws<Exception>(() => new NetworkLM(FreePort(), "127.0.0.1", 2, new Vocab(), false, true, null)).Message);
    }

    class Tolerance : IEqualityComparer<double>
    {
        readonly double m_d;
        public Tolerance(double d) { m_d = d; }
        public bool Equals(double x, double y) => Math.Abs(x - y) <= m_d;
        public int GetHashCode(double d) => 0;
    }

    [Fact]
    public void TheCacheAnswersAsTheModelItWraps()
    {
        var arpaLM = new ArpaLM(Arpa.Value);
        double expected = Log10Score(arpaLM, Sentence);
        using (var cache = new LanguageModelCache(arpaLM, false))
        {
            Assert.Equal(expected, Log10Score(cache, Sentence), 10);
            Assert.Equal(expected, Log10Score(cache, Sentence), 10);
            // n-grams longer than the model's order are cut to their last words
            Assert.Equal(arpaLM.NGramLogprob(new[] { "cat", "sat" }), cache.NGramLogprob(new[] { "the", "cat", "sat" }));
            Assert.Equal(expected, Log10Score(cache, Sentence), 10);
            Assert.Throws<Exception>(() => { double[] p; cache.bulkLoad(new List<int[]> { new[] { 1, 2 } }, out p); });
            cache.FlushCache();
            Assert.Equal(expected, Log10Score(cache, Sentence), 10);
        }

        // prefetched n-grams are scored in one bulk request, by a thread of their own in the async mode
        var v = new Vocab();
        int[] ids = VocabUtils.TokenizeToArray("<s> " + Sentence + " </s>", v);
        var lm = new ModelWrapLM(Arpa.Value, null, true, 2, 0.7, v, true, "</s>");
        var sync = new LanguageModelCache(lm, false);
        var async = new LanguageModelCache(lm, true);
        foreach (LanguageModelCache cache in new[] { sync, async })
        {
            for (int i = 1; i < ids.Length; i++)
                Assert.True(cache.PrefetchNgram(ids, i - 1, 2));
            double sum = Enumerable.Range(1, ids.Length - 1).Sum(i => cache.NGramLogprob(ids, i - 1, 2)) / Math.Log(10);
            Assert.Equal(expected, sum, 5);
        }
        Assert.Throws<InvalidOperationException>(() => { double[] p; async.bulkLoad(new List<int[]> { ids }, out p); });

        // disposing a cache disposes the model it wraps: n-grams still waiting for that model fail
        var waiting = new LanguageModelCache(lm, false);
        waiting.PrefetchNgram(ids, 0, 2);
        async.Dispose();
        Assert.Throws<InvalidDataException>(() => waiting.NGramLogprob(ids, 0, 2));

        // n-grams of up to 4 words may be kept under ids packed from their words instead of in the trie
        using (var packed = new LanguageModelCache(arpaLM, false) { UsePackedID = true })
            Assert.Equal(expected, Log10Score(packed, Sentence), 10);
        Assert.Throws<InvalidOperationException>(() => new LanguageModelCache(new LanguageModel(new Vocab(), 5), false) { UsePackedID = true });
    }
}
