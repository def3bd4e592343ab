/*
 * Each fact copies data into a fresh folder, trains a learner there, and checks decoded output,
 * scores and save/load round trips. The Splat facts go through a host built on ModelDir instead.
 * CopyToNewDir and TrainSaveAndLoad are shared helpers. In the n-best lists, entry 0 is the best
 * output, First holds its text and Second its score. The last fact pins the error that untrained
 * decoders throw and the text formats of tables and derivations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Common.Morph;
using Common.Optimization;
using Common.Text;
using Microsoft.Research.Nlp;
using Xunit;
using static TestFiles;

// Morphology, transliteration and letter-to-phoneme: the katakana transliterator (models/corpora/katakana)
// and the Katakana_Transliterator analysis, the morphological analyzer and letter-to-phoneme decoding (MorphologyData),
// the monotone phrase decoder and the gradient that trains its weights.
public class MorphologyTests
{
    static readonly string DataDir = Path.Combine(Root, "tests", "MorphologyData");

    // a new folder with copies of the files: the trainers write beside their input
    static string CopyToNewDir(string from, params string[] files)
    {
        // The GUID gives each call its own folder, so facts running in parallel never share output
        // files.
        string dir = Path.Combine(Path.GetTempPath(), "MorphologyTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // With no names given, every file of the source folder is copied.
        foreach (string file in files.Length > 0 ? files : Directory.GetFiles(from).Select(Path.GetFileName).ToArray())
            File.Copy(Path.Combine(from, file), Path.Combine(dir, file));
        return dir;
    }

    static MLETransliterator TrainSaveAndLoad(string dir, string name, string wordList)
    {
        // The same five settings serve both directions.
        var xlit = new MLETransliterator(10, 3, 0, 1, 4);
        // The name selects the .align and .dev files, and Train must report 100 on them.
        Assert.Equal(100, xlit.Train(Path.Combine(dir, name + ".align"), Path.Combine(dir, name + ".dev"), Path.Combine(dir, wordList), 3));
        xlit.Save(Path.Combine(dir, name));
        // Reloading into a fresh instance makes the facts check what was saved, not the trained
        // object.
        var loaded = new MLETransliterator();
        loaded.Load(Path.Combine(dir, name));
        return loaded;
    }

    [Fact]
    public void TransliteratorLearnsKatakanaToEnglishAndBack()
    {
        string dir = CopyToNewDir(Path.Combine(ModelDir, "corpora", "katakana"));
        MLETransliterator kata2rom = TrainSaveAndLoad(dir, "kata2rom", "en_words.txt"), rom2kata = TrainSaveAndLoad(dir, "rom2kata", "katakana_words.txt");
        // The second argument of Decode is the list length.
        Func<MLETransliterator, string, string> best = (xlit, s) => xlit.Decode(s, 3)[0].First;
        // words of the aligned list, and words only the target word list knows
        Assert.Equal(new[] { "coffee", "television", "style", "nice", "band", "tent" },
            new[] { "コーヒー", "テレビジョン", "スタイル", "ナイス", "バンド", "テント" }.Select(s => best(kata2rom, s)));
        Assert.Equal(new[] { "コーヒー", "ライン", "ナイス", "マーク" }, new[] { "coffee", "line", "nice", "mark" }.Select(s => best(rom2kata, s)));
        // the n best, best first, each output once
        var nbest = kata2rom.Decode("ライン", 3);
        Assert.Equal(new[] { "line", "rine", "rin" }, nbest.Select(p => p.First));
        // Scores must fall strictly from first to third, so a tie would fail.
        Assert.True(nbest[0].Second > nbest[1].Second && nbest[1].Second > nbest[2].Second);
    }

    [Fact]
    public void SplatTransliteratesKatakanaAndRomanText()
    {
        var host = HostFactory.CreateHost(ModelDir);
        Func<string, List<string>> xlit = text => StringSerialization.Deserialize<List<string>>(
            host.CreateAnalysis("en", text).Demand(new AnalysisName("Katakana_Transliterator")));
        // The middle dot between the words must survive into the English output.
        List<string> katakana = xlit("コンピューター・ゲーム");
        // Ten entries, each a percentage, then "%: ", then the text.
        Assert.Equal(10, katakana.Count);
        Assert.EndsWith("%: computer・game", katakana[0]);
        // The invariant culture keeps the decimal point independent of locale, and the ten
        // percentages must add up to 100 within 0.1.
        Assert.InRange(katakana.Sum(s => double.Parse(s.Substring(0, s.IndexOf('%')), CultureInfo.InvariantCulture)), 99.9, 100.1);
        // Roman input goes the other way, to katakana.
        Assert.EndsWith("%: コーヒー", xlit("coffee")[0]);
    }

    [Fact]
    public void MorphAnalyzerFindsTheBaseOfUnseenForms()
    {
        string dir = CopyToNewDir(DataDir, "morph-train.txt", "morph-dev.txt", "morph-words.txt");
        var morph = new MorphAnalyzer(2, 2, null, 10);
        Assert.Equal(1.0, morph.Train(Path.Combine(dir, "morph-train.txt"), Path.Combine(dir, "morph-dev.txt"), Path.Combine(dir, "morph-words.txt"), 5));
        Func<MorphAnalyzer, string, string, string> lemma = (m, word, tag) => m.Decode(word, tag, 3)[0].First;
        // Each item is a word and its tag. The cases cover a dropped -ed, y restored from -ies,
        // -es after x, and an e restored before -ing.
        Assert.Equal(new[] { "cook", "party", "fox", "dance" },
            new[] { "cooked VBD", "parties NNS", "foxes NNS", "dancing VBG" }.Select(s => lemma(morph, s.Split(' ')[0], s.Split(' ')[1])));

        morph.Save(Path.Combine(dir, "morph"));
        var loaded = new MorphAnalyzer(2, 2, null, 10);
        // Saving under "morph" writes morph.ttable and morph.model, the two files Load reads back.
        loaded.Load(Path.Combine(dir, "morph.ttable"), Path.Combine(dir, "morph.model"), 10);
        var before = morph.Decode("parties", "NNS", 2);
        var after = loaded.Decode("parties", "NNS", 2);
        Assert.Equal(before.Select(p => p.First), after.Select(p => p.First));
        // The lists must match in order, and only the best score is compared, to nine places.
        Assert.Equal(before[0].Second, after[0].Second, 9);
    }

    [Fact]
    public void LetterToPhonemeAlignsTrainsAndDecodes()
    {
        string dir = CopyToNewDir(DataDir, "l2p-train.txt", "l2p-dev.txt");
        string aligned = Path.Combine(dir, "l2p.align"), dev = Path.Combine(dir, "l2p-dev.txt");
        var l2p = new L2PDecoder(2, 1, 2, 20);
        // The aligned file is written beside the training copy in the fresh folder.
        l2p.AlignTrainingFile(Path.Combine(dir, "l2p-train.txt"), aligned, 3);
        // The whole line must match, including its leading and trailing spaces.
        Assert.Contains(" [ [s h ==> sh, i ==> ih] , p ==> p] ", File.ReadLines(aligned));
        // Dev accuracy must reach at least 0.75.
        Assert.True(l2p.Train(aligned, dev, 3, 0, null) >= 0.75);
        // the plural s is z after a voiced sound
        Assert.Equal(new[] { "d aa g z", "r ae t s", "b ih n z", "sh ah t" }, new[] { "d o g s", "r a t s", "b i n s", "s h u t" }.Select(w => l2p.Decode(w, 2)[0].First));

        var joint = new L2PDecoder(2, 1, 2, 20);
        // A joint n-gram model trained on the same alignment must also decode "shut".
        joint.TrainJointNgram(aligned, dev, 3, 2);
        Assert.Equal("sh ah t", joint.Decode("s h u t", 1)[0].First);

        // abbreviations: letters against the phonemes of their names
        var voc = new Vocab();
        var abbreviations = new L2PAbbreviationUtils(voc);
        // Each letter maps to an underscore-joined run of phonemes, here b to "b iy" and m to "eh
        // m".
        Assert.Equal("i=>ay b=>b_iy m=>eh_m", abbreviations.Align("i b m", "ay b iy eh m").GraphPhoneString(voc));
        // Phonemes that cover only one letter's name yield null rather than a partial alignment.
        Assert.Null(abbreviations.Align("m t", "eh m"));
    }

    [Fact]
    public void MonoDecoderDecodesWithWeightsTrainedOnTheGradient()
    {
        var voc = new Vocab();
        var features = new FeatureHandler(1, 1, false, "null", voc);
        var derivations = new[]
        {
            "c ==> k, a ==> ae, t ==> t", "c ==> s, e ==> iy, l ==> l", "c ==> k, a ==> ae, p ==> p", "c ==> s, i ==> ih, t ==> t, y ==> iy",
            "c ==> k, o ==> aa, t ==> t", "m ==> m, a ==> ae, t ==> t", "c ==> s, e ==> eh, n ==> n, t ==> t", "c ==> k, u ==> ah, p ==> p",
        }.Select(s => { var d = new Derivation(); d.ReadFromAlign(s, features); return d; }).ToList();
        var table = new TranslationTable(voc);
        table.LoadFromDerivations(derivations);
        var objective = new MonoDerivative(derivations, table, 2, 100, features, true);
        // n is the length of every weight and gradient array that follows.
        int n = objective.CalcFeatCount();

        // the gradient against the objective's differences
        double[] w = Enumerable.Range(0, n).Select(i => 0.1 * (i % 3)).ToArray(), gradient = new double[n];
        objective.ValueAt(w, gradient);
        foreach (int i in new[] { 0, n / 2, n - 1 })
        {
            double[] up = (double[])w.Clone(), down = (double[])w.Clone();
            up[i] += 1e-5;
            down[i] -= 1e-5;
            // Central difference with h = 1e-5, (f(w + h) − f(w − h)) / 2h, at the first, middle
            // and last index, compared to five places.
            Assert.Equal(gradient[i], (objective.ValueAt(up, new double[n]) - objective.ValueAt(down, new double[n])) / 2e-5, 5);
        }

        // Minimize starts from all zeros, and the result must lower the objective below its
        // starting value.
        double[] trained = new Optimizer().Minimize(objective, 1e-4, new double[n]);
        Assert.True(objective.ValueAt(trained, new double[n]) < objective.ValueAt(new double[n], new double[n]));
        // The old weights are cleared and the trained ones copied in by index; the decoder reads
        // them through this shared FeatureHandler.
        features.ClearWeights();
        for (int i = 0; i < n; i++)
            features.UpdateWeight(i, trained[i]);
        var decoder = new MonoDecoder(2, table, features, 100, voc);
        Func<string, SourceSequence> source = s => new SourceSequence(VocabUtils.TokenizeToArray(s, voc));
        // c is s before e and i, k before a, o and u
        Assert.Equal(new[] { "s ih t", "s ih p", "k ah t" }, new[] { "c i t", "c i p", "c u t" }.Select(s => decoder.Decode(source(s)).Output(voc)));
        List<Derivation> nbest = decoder.NBestDecode(source("c o p"), 3);
        // Three are asked for but two come back, because the table offers two sounds for c and one
        // each for o and p.
        Assert.Equal(new[] { "k aa p", "s aa p" }, nbest.Select(d => d.Output(voc)));
        Assert.True(nbest[0].Score() > nbest[1].Score());
    }

    [Fact]
    public void TablesDerivationsAndUntrainedDecoders()
    {
        // Decoding before Train or Load throws a plain Exception with this message for each of the
        // three decoders.
        Assert.Equal("Train or load first, please", Assert.Throws<Exception>(() => new MLETransliterator().Decode("コーヒー", 1)).Message);
        Assert.Equal("Train or load first, please", Assert.Throws<Exception>(() => new MorphAnalyzer(1, 1, null, 5).Decode("cats", "NNS", 1)).Message);
        Assert.Equal("Train or load first, please", Assert.Throws<Exception>(() => new L2PDecoder(1, 1, 1, 5).Decode("c a t", 1)).Message);

        // a known phrase gives its translations, an unknown symbol itself, an unknown longer phrase nothing
        var voc = new Vocab();
        var table = new TranslationTable(voc);
        table.Add("s h", "sh");
        // Both translations of one phrase are kept, in insertion order.
        table.Add("s h", "s hh");
        Func<ITranslationTable, string, IEnumerable<string>> translations = (t, s) => t.GetTranslations(new Phrase(s, voc)).Select(p => p.PrettyPrint(voc));
        Assert.Equal(new[] { "sh", "s hh" }, translations(table, "s h"));
        // An unknown single symbol comes back as itself.
        Assert.Equal(new[] { "x" }, translations(table, "x"));
        Assert.Empty(translations(table, "x y"));
        string file = Path.GetTempFileName();
        table.WriteToFile(file);
        var read = new TranslationTable(voc);
        // Read back into a new table that shares the same Vocab.
        read.ReadFromFile(file);
        Assert.Equal(new[] { "sh", "s hh" }, translations(read, "s h"));
        // a static table offers its tag set for every phrase
        Assert.Equal(new[] { "NN", "VB" }, translations(new StaticTranslationTable(new[] { "NN", "VB" }, voc), "r u n"));

        // an alignment line read as a derivation, then turned around
        var features = new FeatureHandler(0, 1, false, "null", voc);
        var d = new Derivation();
        // Each bracketed group is a source ==> target pair, and PrettyPrint joins each side's
        // symbols into a word before the tab.
        d.ReadFromAlign("[k o ==> コ ー], [h i ==> ヒ ー]", features);
        Assert.Equal("kohi->コーヒー\tk o==>コ ー ; h i==>ヒ ー ; ", d.PrettyPrint(voc));
        // Invert swaps source and target in every pair.
        d.Invert(features);
        Assert.Equal("コーヒー->kohi\tコ ー==>k o ; ヒ ー==>h i ; ", d.PrettyPrint(voc));
        // Both source phrases are two symbols long.
        Assert.Equal(2, d.LongestSrcPhrase());
    }
}
