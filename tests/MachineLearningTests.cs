/*
 * Trains small learners on inline data, on temporary files from NewFile, or on the tagged corpus
 * under ModelDir, then asserts on their outputs. Where a test checks a probability, the expected
 * value is written out as the product or sum it should equal. Save and load round trips are
 * compared to the model kept in memory rather than to fixed numbers. The nested helper classes
 * give the generic learners their features, predicates and distance. The last test runs the
 * Sentiment and Named_Entities analyses of a host over the same model directory and checks their
 * serialized output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Collections;
using Common.LinearAlgebra;
using Common.MachineLearning;
using Common.MachineLearning.ConditionalRandomField;
using Common.PerceptronUtil;
using Common.Tagging;
using Microsoft.Research.Nlp;
using Xunit;
using static TestFiles;

// Common's machine learning and sequence labeling: maximum entropy, HMMs, CRFs, taggers,
// perceptrons and clustering; and the Sentiment and Named_Entities analyses over them.
public class MachineLearningTests
{
    /// <summary>
    /// Both the CRF part-of-speech tagger and the Inspectable tag model train on this corpus.
    /// </summary>
    static readonly string PosCorpus = Path.Combine(ModelDir, "corpora", "en_pos_treebank.txt");

    // points on a line, labelled by the side of 0 they are on
    class Side : IPolychotFeatures<double>, IPolychotGenerator<double>
    {
        public IEnumerable<int> BinaryFeatures(double x, int y, bool fTest) { yield return y; }
        /// <summary>
        /// Feature 2 + y carries x under its own index for each label, so indices 2 and 3 never
        /// collide with the indices 0 and 1 from BinaryFeatures. Each label therefore gets its own
        /// bias and its own slope on x.
        /// </summary>
        public IEnumerable<Pair<int, double>> RealFeatures(double x, int y, bool fTest) { yield return new Pair<int, double>(2 + y, x); }
        public IEnumerable<int> Candidates(double x) => new[] { 0, 1 };
    }

    [Fact]
    public void MaxentLearnsSavesAndLoadsAClassifier()
    {
        // "label weight features...": sunny days are warm, rainy ones cold
        string data = NewFile("warm 1 sun dry", "warm 1 sun wind", "warm 1 sun", "cold 1 rain wind", "cold 1 rain", "cold 1 snow wind");
        var maxent = new SimpleMaxent();
        maxent.Train("warm cold", data, 1.0, 1);
        // Single throws unless the distribution holds exactly one "warm" entry.
        Func<SimpleMaxent, string, double> warm = (m, line) => m.EvalDistribution(line).Single(kv => kv.Key == "warm").Value;
        Assert.True(warm(maxent, "? 1 sun") > 0.7);
        Assert.True(warm(maxent, "? 1 rain wind") < 0.3);
        // "wind" occurs with both labels, yet the probabilities must still sum to 1 to nine
        // places.
        Assert.Equal(1.0, maxent.EvalDistribution("? 1 wind").Sum(kv => kv.Value), 9);

        string model = Path.GetTempFileName();
        maxent.Save(model);
        var loaded = new SimpleMaxent();
        loaded.Load(model);
        Assert.Equal(warm(maxent, "? 1 sun wind"), warm(loaded, "? 1 sun wind"), 12);
        // "never" and "seen" occur in no training line, so this checks that the loaded model
        // treats unseen features as the trained one does.
        Assert.Equal(warm(maxent, "? 1 never seen"), warm(loaded, "? 1 never seen"), 12);

        var me = new MaxEntModel<double>(new Side(), new Side());
        // The label is 0 for negative x and 1 otherwise. The checks at -0.2 and 0.3 fall close to
        // that boundary.
        me.Train(new[] { -3.0, -2, -1, -0.5, 0.5, 1, 2, 3 }.Select(x => new Pair<double, int>(x, x < 0 ? 0 : 1)), 1.0);
        Assert.Equal(new[] { 0, 0, 1, 1 }, new[] { -4.0, -0.2, 0.3, 5 }.Select(x => me.Label(x)));
    }

    [Fact]
    public void HmmsFindTheMostLikelyHiddenPath()
    {
        // two hidden states that keep to themselves (0.9), each mostly emitting its own symbol (0.8)
        var hmm = new SimpleHMM
        {
            HiddenStates = 2, VisibleStates = 2,
            InitialProbs = new List<double> { 0.5, 0.5 }, FinalProbs = new List<double> { 0.5, 0.5 },
            TransitionProbs = new Matrix<double>(2, 2), EmissionProbs = new Matrix<double>(2, 2),
        };
        // Every row of both matrices sums to 1: 0.9 + 0.1 for transitions and 0.8 + 0.2 for
        // emissions.
        hmm.TransitionProbs[0, 0] = hmm.TransitionProbs[1, 1] = 0.9;
        hmm.TransitionProbs[0, 1] = hmm.TransitionProbs[1, 0] = 0.1;
        hmm.EmissionProbs[0, 0] = hmm.EmissionProbs[1, 1] = 0.8;
        hmm.EmissionProbs[0, 1] = hmm.EmissionProbs[1, 0] = 0.2;
        double logprob;
        // one odd symbol in a run is read as noise, a run of them as a change of state
        Assert.Equal(new[] { 0, 0, 0, 0, 0 }, hmm.ViterbiHidden(new List<int> { 0, 0, 1, 0, 0 }, out logprob));
        Assert.Equal(new[] { 0, 0, 1, 1, 1 }, hmm.ViterbiHidden(new List<int> { 0, 0, 1, 1, 1 }, out logprob));
        // 0.5 * 0.8 * 0.9 * 0.8 * 0.5 along the path 0, 0 for "0 0"
        hmm.ViterbiHidden(new List<int> { 0, 0 }, out logprob);
        Assert.Equal(Math.Log(0.5 * 0.8 * 0.9 * 0.8 * 0.5), logprob, 9);
        // the data's probability sums all four paths, and stays above the best path's on a long run
        Assert.Equal(Math.Log(0.25 * (0.8 * 0.9 * 0.8 + 0.8 * 0.1 * 0.2 + 0.2 * 0.1 * 0.8 + 0.2 * 0.9 * 0.2)), hmm.DataLogprob(new List<int> { 0, 0 }), 9);
        // A run of 1000 alternating symbols, 0 and 1. The check below needs the data logprob to
        // lie between the best path's logprob and 0.
        var longRun = Enumerable.Range(0, 1000).Select(i => i % 2).ToList();
        hmm.ViterbiHidden(longRun, out logprob);
        Assert.InRange(hmm.DataLogprob(longRun), logprob, 0);
        // the posterior of state 0 first in "0 0": 0.5 * 0.8 * (0.9 * 0.8 + 0.1 * 0.2) * 0.5 of all, and none is lost on the long run
        Matrix<double> posterior;
        hmm.MaxPosteriorModeDecoder(new List<int> { 0, 0 }, out posterior);
        // The forward value of state 0 is 0.5 * 0.8, and its backward value is 0.9 * 0.8 * 0.5 +
        // 0.1 * 0.2 * 0.5 = 0.5 * 0.74. For state 1 the values are 0.5 * 0.2 and 0.5 * 0.26. The
        // 0.5 factors cancel in the ratio.
        Assert.Equal(0.8 * 0.74 / (0.8 * 0.74 + 0.2 * 0.26), posterior[0, 0], 9);
        hmm.MaxPosteriorModeDecoder(longRun, out posterior);
        // Position 500 lies mid-run. The posteriors there must still add up to 1.
        Assert.Equal(1, posterior[500, 0] + posterior[500, 1], 9);
        // a model normalized up to rounding is consistent: 0.6 + 0.3 + 0.1 is 0.9999999999999999
        var three = new SimpleHMM
        {
            HiddenStates = 3, VisibleStates = 3,
            InitialProbs = new List<double> { 0.6, 0.3, 0.1 }, FinalProbs = new List<double> { 0.6, 0.3, 0.1 },
            TransitionProbs = new Matrix<double>(3, 3), EmissionProbs = new Matrix<double>(3, 3),
        };
        for (int i = 0; i < 9; i++)
            three.TransitionProbs[i / 3, i % 3] = three.EmissionProbs[i / 3, i % 3] = new[] { 0.6, 0.3, 0.1 }[(i % 3 - i / 3 + 3) % 3];
        // The test passes only if this call does not throw.
        three.CheckConsistency();

        // a determiner is followed by a noun; "run" is a noun or a verb, "the" only a determiner
        string trans = NewFile("\tDT\tNN\tVB", "DT\t0.05\t0.9\t0.05", "NN\t0.3\t0.2\t0.5", "VB\t0.6\t0.3\t0.1");
        // Each emission line is a word followed by TAG|value pairs. The <UNK> line lists tags for
        // words that have no line of their own.
        string emis = NewFile("the\tDT|0", "run\tNN|-1.2\tVB|-0.4", "dogs\tNN|-0.7\tVB|-2.3", "<UNK>\tNN|-3\tVB|-3");
        var tagger = new HMMTagger(trans, emis);
        double viterbi, data;
        Assert.Equal(new[] { "DT", "NN", "VB" }, tagger.ViterbiTags(new List<string> { "the", "run", "run" }, out viterbi, out data));
        // "Dogs" differs in case from its emission entry, and "zebra" has no entry; both are
        // expected to come out as NN.
        Assert.Equal(new[] { "NN", "VB", "DT", "NN" }, tagger.ViterbiTags(new List<string> { "Dogs", "run", "the", "zebra" }, out viterbi, out data));
        // The best single path's logprob cannot exceed the logprob of the data.
        Assert.True(viterbi <= data);
    }

    // the word itself and its last two letters
    class WordPredicates : IPredicateExtractor<string>
    {
        public void ExtractPredicates(List<string> seq, out List<string>[] nodes, out List<string>[] edges)
        {
            // The first and last positions get no node predicates. Each other position gets its
            // lowercased word and its last two letters; Math.Max keeps the Substring start at 0 or
            // above for one-letter words.
            nodes = seq.Select((w, t) => t == 0 || t == seq.Count - 1 ? new List<string>()
                : new List<string> { "w=" + w.ToLowerInvariant(), "suf=" + w.Substring(Math.Max(0, w.Length - 2)) }).ToArray();
            // Every position, the ends included, gets the single edge predicate "bias".
            edges = seq.Select(w => new List<string> { "bias" }).ToArray();
        }
    }

    [Fact]
    public void CrfsLearnToTagSequences()
    {
        var data = new List<List<Pair<string, string>>>();
        foreach (var s in new[] { "the/D dog/N runs/V", "a/D cat/N sleeps/V", "the/D cats/N run/V fast/R", "dogs/N bark/V", "birds/N sing/V songs/N", "run/V home/N" })
            data.Add(s.Split(' ').Select(t => t.Split('/')).Select(p => new Pair<string, string>(p[0], p[1])).ToList());
        var crf = new CRF<string, string>();
        crf.Train(data, new WordPredicates(), "<S>", "</S>", "<s>", "</s>");
        Assert.Equal(new[] { "D", "N", "V" }, crf.MaxPositionTag(new List<string> { "a", "dog", "sleeps" }));
        Assert.Equal(new[] { "N", "V" }, crf.ViterbiTag(new List<string> { "birds", "run" }));

        var posTagger = new CRFPosTagger();
        posTagger.Train(PosCorpus, 1, new WordPredicates());
        Assert.Equal("The|DT children|NNS played|VBD in|IN the|DT park|NN .|.", posTagger.TagSentence("The children played in the park .", "|"));
    }

    class Inspectable : TaggingModel
    {
        public Inspectable(string train, FeatureExtractor fe) : base(train, fe, 0, 1.0) { }
        public List<double> Distribution(params string[] feats)
        {
            var probs = new List<double>();
            // Best reads the result by position in TargetVocab, so probs must come back in that
            // vocabulary's order.
            m_class.ComputeDistribution(feats, probs);
            return probs;
        }
        public string Best(params string[] feats)
        {
            var probs = Distribution(feats);
            // If two probabilities tie, IndexOf picks the first of them.
            return m_class.TargetVocab[probs.IndexOf(probs.Max())];
        }
    }

    class Point1D : KMedioids<double>.IMetric
    {
        /// <summary>
        /// Absolute difference, so two points are close when their values on the line are close.
        /// </summary>
        public double Distance(double a, double b) => Math.Abs(a - b);
    }

    [Fact]
    public void TaggersPerceptronsAndClustering()
    {
        // a word-feature maximum entropy tag model, trained through the sort program
        var fe = new FeatureExtractor(new StringReader("BEGIN_FEATURES\n\tLowerCaseWord = True\nEND_FEATURES\n"));
        var model = new Inspectable(PosCorpus, fe);
        Assert.Equal("NNS", model.Best("w+0|children"));
        Assert.Equal("VBD", model.Best("w+0|played"));

        // the perceptron moves its weights from the wrong answer to the right one; the average lags behind
        var pp = new PercepParams();
        var good = new StrFeatureVector();
        good.Add("tag=N&word=dog");
        var bad = new StrFeatureVector();
        bad.Add("tag=V&word=dog");
        pp.Update(bad, good);
        pp.Update(bad, good);
        Assert.True(pp.FWeight("tag=N&word=dog") > 0);
        Assert.True(pp.FWeight("tag=V&word=dog") < 0);
        var avg = pp.GetAverageParams();
        // After two equal updates, the averaged weight must lie between 0 and the current weight.
        Assert.InRange(avg.FWeight("tag=N&word=dog"), 0, pp.FWeight("tag=N&word=dog"));

        var points = new[] { 1.0, 1.2, 0.9, 10, 10.5, 9.8, 1.1 }.Select(x => new Pair<double, double>(x, 1)).ToList();
        var km = new KMedioids<double>(points, new Point1D(), 2);
        // Members are sorted within each cluster and clusters by their smallest member, so the
        // asserts do not depend on the order of Classes.
        var groups = km.Classes.Select(c => c.Select(i => points[i].First).OrderBy(x => x).ToArray()).OrderBy(c => c[0]).ToArray();
        Assert.Equal(new[] { 0.9, 1, 1.1, 1.2 }, groups[0]);
        Assert.Equal(new[] { 9.8, 10, 10.5 }, groups[1]);
        // Reps holds point indices. Within the upper cluster, 10 has the smallest distance sum,
        // 0.2 + 0.5 = 0.7, compared with 0.9 for 9.8.
        Assert.Equal(new[] { 1.0, 10 }, km.Reps.Select(i => points[i].First).OrderBy(x => x));
    }

    [Fact]
    public void SplatGivesSentimentAndNamedEntities()
    {
        var host = HostFactory.CreateHost(ModelDir);
        // Demand returns the analysis as a JSON string, so the checks look for substrings in it.
        string Sentiment(string text) => host.CreateAnalysis("en", text).Demand(new AnalysisName("Sentiment"));
        Assert.Contains("\"Classification\":\"pos\"", Sentiment("The children loved the wonderful park."));
        Assert.Contains("\"Classification\":\"neg\"", Sentiment("This was a terrible and boring day."));

        const string text = "Mary Jones lives in Berlin. Dr. Green works for Microsoft in Paris.";
        // The result holds one Tokenization per sentence. In each token, NormalizedToken carries
        // the entity type, and Offset and Len index the whole text, which is why the Substring
        // calls on text work in the second sentence too.
        var entities = StringSerialization.Deserialize<Tokenization>(host.CreateAnalysis("en", text).Demand(new AnalysisName("Named_Entities")));
        Assert.Equal(new[] { "PERSON:Mary Jones", "LOCATION:Berlin" }, entities[0].Tokens.Select(t => t.NormalizedToken + ":" + text.Substring(t.Offset, t.Len)));
        Assert.Equal(new[] { "PERSON:Dr. Green", "ORGANIZATION:Microsoft", "LOCATION:Paris" }, entities[1].Tokens.Select(t => t.NormalizedToken + ":" + text.Substring(t.Offset, t.Len)));
        // A sentence without names gives an empty token list, not a missing sentence.
        Assert.Empty(StringSerialization.Deserialize<Tokenization>(host.CreateAnalysis("en", "The cat sat on the mat.").Demand(new AnalysisName("Named_Entities")))[0].Tokens);
    }
}
