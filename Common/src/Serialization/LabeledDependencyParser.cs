/*
 * Combines an unlabeled dependency parser, built from McDonaldFeatures and a learned parameter
 * vector, with a labeler that gives each arc a string. Train fits both from tuples of a sentence,
 * an int array and a string array. Save writes a binary layout of a format tag, a feature-set tag,
 * the parameters and then the labeler, which the file and buffer constructors read back in that
 * order. Parse tokenizes and tags raw text into a Sentence, runs the parser, and hands its int
 * array with the sentence to the labeler.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.DependencyParsing.DependencyLabeling;
using Common.Text;
using Common.Utils;
using Common.IO;
using System.IO;

namespace Common.DependencyParsing
{
    public class LabeledDependencyParser
    {
        private Func<IFeaturizer> _featurizer;
        private CompactParamVector _params;

        private WeightedFeaturizedParser _parser;
        private DependencyLabeler _labeler;

        public static LabeledDependencyParser Train(IEnumerable<Tuple<Sentence, int[], string[]>> data)
        {
            Func<IFeaturizer> featurizer = () => new McDonaldFeatures();

            CompactParamVector cpv;
            using (new Timer("Training unlabeled parser"))
            {
                cpv = DepParseTrainer.Train(data, featurizer);
            }

            DependencyLabeler depLabels;
            using (new Timer("Training edge labeler"))
            {
                // The labeler trains on every tuple after the first 250 and gets the first 250 as
                // a separate set, so data is enumerated again here and must yield the same
                // sequence each time.
                depLabels = DependencyLabeler.Train(data.Skip(250), data.Take(250), 20, 10, 1, 100);
            }

            return new LabeledDependencyParser(featurizer, cpv, depLabels);
        }

        public LabeledDependencyParser(Func<IFeaturizer> featurizer, CompactParamVector param, DependencyLabeler labeler)
        {
            _featurizer = featurizer;
            _params = param;

            _parser = new WeightedFeaturizedParser(_featurizer, _params);
            _labeler = labeler;
        }

        public LabeledDependencyParser(string filename)
        {
            using (var sb = new SerializationBuffer(filename, FileAccess.Read))
            {
                LoadBinary(sb);
            }
        }

        public LabeledDependencyParser(SerializationBuffer sb)
        {
            LoadBinary(sb);
        }

        public void Save(string filename)
        {
            using (var sb = new SerializationBuffer(filename, FileAccess.Write))
            {
                SaveBinary(sb);
            }
        }

        public void SaveBinary(SerializationBuffer sb)
        {
            // These two tags, then params, then labeler, must stay in exactly the order LoadBinary
            // reads them.
            sb.WriteString("LabeledDependencyParser_v1");
            sb.WriteString("McDonaldFeatures");

            _params.Save(sb);
            _labeler.SaveBinary(sb);
        }

        private void LoadBinary(SerializationBuffer sb)
        {
            {
                var format = sb.ReadString();
                // Any other leading tag throws before anything else is read.
                if (format != "LabeledDependencyParser_v1")
                {
                    throw new Exception("bad file format");
                }
            }

            {
                var format = sb.ReadString();
                if (format != "McDonaldFeatures")
                {
                    throw new Exception("unsupported features");
                }
            }

            // The featurizer itself is not in the file; it is always recreated as
            // McDonaldFeatures, which is why the second tag must match.
            _featurizer = () => new McDonaldFeatures();
            _params = new CompactParamVector(sb);
            _parser = new WeightedFeaturizedParser(_featurizer, _params);
            _labeler = new DependencyLabeler(sb);
        }

        public Tuple<Sentence, int[], string[]> Parse(string rawSentence, Func<string[], string[]> tagger, bool useTreebankToker = true)
        {
            // With the tokenizer off, the raw text is split on single spaces as given, so two
            // adjacent spaces yield an empty token.
            var text = useTreebankToker ? TreebankToker.TokenizeSentence(rawSentence) : rawSentence;
            var words = text.Split(' ');
            var pos = tagger(words);
            var s = new Sentence();
            // Turns the bracket escape tokens back into literal brackets, for both the word and
            // its tag, e.g. "-LRB-" becomes "(".
            Func<string, string> unescape = (word) =>
            {
                switch (word)
                {
                    case "-LRB-": return "(";
                    case "-RRB-": return ")";
                    case "-LSB-": return "[";
                    case "-RSB-": return "]";
                    case "-LCB-": return "{";
                    case "-RCB-": return "}";
                    default: return word;
                }
            };
            // Zip stops at the shorter array, so if the tagger returns fewer tags than words, the
            // trailing words are dropped; token indexes start at 1.
            foreach (var tuple in words.Zip(pos, (w, t) => Tuple.Create(w, t)))
            {
                s.Add(new Sentence.Token() { Index = s.Count + 1, Word = unescape(tuple.Item1), PartOfSpeech = unescape(tuple.Item2) });
            }
            var res = Parse(s);

            return Tuple.Create(s, res.Item1, res.Item2);
        }

        public Tuple<int[], string[]> Parse(Sentence s)
        {
            var words = _parser.Parse(s);
            var deprels = _labeler.Label(s, words);
            return Tuple.Create(words, deprels);
        }
    }
}
