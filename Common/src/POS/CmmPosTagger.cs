namespace Common.Tagging
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    using Common.MachineLearning.ConditionalMarkovModel;
    using Common.Text;
    using Common.Utils;

    /// <summary>
    /// Part-of-Speech tagging with conditional markov models.
    /// </summary>
    public class CmmPosTagger
    {
        /// <summary>
        /// Training and test lines separate "token|tag" pairs with single spaces only; tabs are not
        /// split on.
        /// </summary>
        private static readonly char[] _testSplitChars = new char[] { ' ' };

        /// <summary>
        /// The underlying sequence model.
        /// </summary>
        private SequenceModel _model;

        /// <summary>
        /// Static and shared by every tagger. It must be set the same way when training and when
        /// constructing, or the features used for tagging will not match the features the model was
        /// trained on.
        /// </summary>
        public static Common.Tagging.FeatureExtractor s_RichFeatureExtractor;

        /// <summary>
        /// Gets or sets the number of states to record in each step.
        /// </summary>
        public int BeamWidth { get; set; }

        /// <summary>
        /// Gets or sets the beam threshold. Paths with probabilities less
        /// than this factor of the "best" path at each timestep will be
        /// discarded.
        /// </summary>
        public double BeamThreshold { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not to use the language model. If false
        /// then the probability is just the transition probability from the state and feature
        /// values.
        /// </summary>
        public bool SkipNormalization
        {
            get { return _model.SkipNormalization; }
            set { _model.SkipNormalization = value; }
        }

        public CmmPosTagger(string file, bool compressed) :
            this(new SequenceModelData(file, compressed))
        {

        }

        /// <summary>
        /// Create an instance based on this model data.
        /// </summary>
        /// <param name="data">The model data.</param>
        public CmmPosTagger(SequenceModelData data)
        {
            // The extractor is chosen once here, so setting s_RichFeatureExtractor later does not
            // affect a tagger that already exists.
            if (s_RichFeatureExtractor != null)
            {
                _model = new SequenceModel(data, s_RichFeatureExtractor.GetFeatures);
            }
            else
            {
                _model = new SequenceModel(data, FeatureExtractor.ExtractFromSingleToken);
            }

            // Defaults keep 7 states per step, use a threshold factor of 1.0, and skip
            // normalization. Callers can change all three after construction.
            BeamWidth = 7;
            BeamThreshold = 1.0;
            _model.SkipNormalization = true;
        }

        /// <summary>
        /// Runs the sequence with this model and returns the entire lattice.
        /// </summary>
        /// <param name="tokens">The token sequence.</param>
        /// <returns>The resultant lattice.</returns>
        public SequenceModel.SearchGraph TagSequenceLattice(string[] tokens)
        {
            return _model.ApplyToLattice(tokens, BeamWidth, BeamThreshold);
        }

        /// <summary>
        /// Runs the sequence with this model and returns the labeling of
        /// the best path.
        /// </summary>
        /// <param name="tokens">The token sequence.</param>
        /// <returns>The labeling.</returns>
        public string[] TagSequence(string[] tokens)
        {
            double score;
            return _model.Apply(tokens, BeamWidth, BeamThreshold, out score);
        }

        /// <summary>
        /// Runs the sequence with this model and returns the labeling and probability score of
        /// the best path.
        /// </summary>
        /// <param name="tokens">The token sequence.</param>
        /// <param name="score">The likelihood of the top path.</param>
        /// <returns>The labeling.</returns>
        public string[] TagSequence(string[] tokens, out double score)
        {
            return _model.Apply(tokens, BeamWidth, BeamThreshold, out score);
        }

        /// <summary>
        /// Runs the sentence through the tagger and returns the results in tagged
        /// form with the specified separator.
        /// </summary>
        /// <param name="sIn">The sentence the input.</param>
        /// <param name="sSeperator">The separator to use to split word and tag.</param>
        public string TagSentence(string sIn, string sSeperator)
        {
            string[] tokens = WhitespaceTokenize.TokenizeToArray(sIn);
            string[] tags = TagSequence(tokens);
            if (tokens.Length != tags.Length)
            {
                throw new Exception("Number of tags and tokens do not match");
            }

            // Capacity is only a hint: about 6 extra characters per tag for the separator, the tag
            // and the space.
            StringBuilder sb = new StringBuilder(sIn.Length + (tags.Length * 6));
            for (int i = 0; i < tokens.Length; i++)
            {
                sb.Append(tokens[i]);
                sb.Append(sSeperator);
                sb.Append(tags[i]);
                sb.Append(" ");
            }

            // For input with no tokens, nothing is appended, and Length - 1 would be -1 and throw.
            // Math.Max returns an empty string in that case.
            return sb.ToString(0, Math.Max(0, sb.Length - 1));
        }

        /// <summary>
        /// Trains a conditional markov model for POS tagging from this training data.
        /// </summary>
        /// <param name="inputFile">The training data file.</param>
        /// <param name="order">The order of the markov model(1, 2 or 3)</param>
        /// <param name="prior">The gaussian fitting parameter.</param>
        /// <param name="outcomeThresh">Required number of instances before allowing the model to predict a state.</param>
        /// <param name="outputModelFile">The name of the output model.</param>
        /// <param name="compress">if set to <c>true</c> compress the output model file.</param>
        public static void Train(string inputFile, int order, double prior, int outcomeThresh, string outputModelFile, bool compress)
        {
            // The temporary file sits next to the input file. A file that already has this name is
            // overwritten and then deleted.
            string featurizedFile = inputFile + ".featurized";
            try
            {
                using (new Timer("Featurizing input"))
                {
                    FeaturizeInput(inputFile, featurizedFile);
                }

                Data data;
                using (new Timer("Loading dataset"))
                {
                    data = new Data(featurizedFile);
                }

                ModelTrainer trainer;
                using (new Timer("Training model"))
                {
                    if (s_RichFeatureExtractor != null)
                    {
                        trainer = new ModelTrainer(data, s_RichFeatureExtractor.GetFeatures,
                            order, prior, outcomeThresh);
                    }
                    else
                    {
                        trainer = new ModelTrainer(data, FeatureExtractor.ExtractFromSingleToken,
                            order, prior, outcomeThresh);
                    }
                }

                using (new Timer("Saving model"))
                {
                    trainer.ModelData.WriteModel(outputModelFile, compress);
                }
            }
            finally
            {
                if (File.Exists(featurizedFile))
                {
                    File.Delete(featurizedFile);
                }
            }
        }

        public static void FeaturizeInput(string inputFile, string outputFile)
        {
            using (StreamReader reader = new StreamReader(inputFile))
            {
                using (StreamWriter writer = new StreamWriter(outputFile))
                {
                    while (!reader.EndOfStream)
                    {
                        // Blank and whitespace-only lines are skipped, so no empty sentence block
                        // is written.
                        string line = reader.ReadLine().Trim();
                        if (line.Length == 0)
                        {
                            continue;
                        }

                        string[] tokens;
                        string[] tags;
                        SplitTokensAndTags(line, out tokens, out tags);
                        for (int i = 0; i < tokens.Length; i++)
                        {
                            string features = string.Empty;
                            if (s_RichFeatureExtractor != null)
                            {
                                // Tag context is padded with "<s>" on both sides. For example,
                                // with LeftTagContext 2, RightTagContext 1 and tags [A,B,C], the
                                // padded list is [<s>,<s>,A,B,C,<s>] and token 0 is passed index
                                // 0+2-1 = 1.
                                List<string> tagsPlusContext = new List<string>();
                                if (s_RichFeatureExtractor.LeftTagContext > 0)
                                {
                                    for (int k = 0; k < s_RichFeatureExtractor.LeftTagContext; k++)
                                    {
                                        tagsPlusContext.Add("<s>");
                                    }
                                }

                                tagsPlusContext.AddRange(tags);
                                if (s_RichFeatureExtractor.RightTagContext > 0)
                                {
                                    for (int k = 0; k < s_RichFeatureExtractor.RightTagContext; k++)
                                    {
                                        tagsPlusContext.Add("<s>");
                                    }
                                }

                                foreach (string f in s_RichFeatureExtractor.GetFeatures(new TokenSequence(tokens), i,
                                                                       tagsPlusContext.ToArray(),
                                                                       i + s_RichFeatureExtractor.LeftTagContext -
                                                                       s_RichFeatureExtractor.RightTagContext))
                                {
                                    // Applies the same "=" replacement that ExtractFromSingleToken
                                    // applies, so neither feature path emits a raw "=".
                                    string s = f.Replace("=", "_EQ_");
                                    features = features + s + "\t";
                                }
                            }
                            else
                            {
                                features = FeatureExtractor.ExtractFromSingleToken(tokens[i]);
                            }

                            // One line per token in the form tag, tab, token, tab, features. Rich
                            // features each end with a tab, so those lines end in a tab.
                            writer.WriteLine("{0}\t{1}\t{2}", tags[i], tokens[i], features);
                        }

                        // A blank line ends each sentence in the featurized file.
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// Measures the precision of this file using the current model.
        /// </summary>
        /// <param name="inputFile">The input file to test.</param>
        /// <param name="precision">The precision measured.</param>
        /// <param name="totalSentences">The total number of sentences.</param>
        /// <param name="totalTags">The number of tags in the true set of tags.</param>
        /// <param name="correctTags">The number of correctly tagged tags.</param>
        public void MeasurePrecision(string inputFile,
            out double precision, out int totalSentences, out long totalTags, out long correctTags)
        {
            totalTags = 0;
            correctTags = 0;
            totalSentences = 0;
            // Set only to satisfy the out parameter; it is overwritten at the end, or the method
            // throws.
            precision = 1.0;
            using (StreamReader file = new StreamReader(inputFile))
            {
                while (!file.EndOfStream)
                {
                    // Blank lines are counted as sentences too. They split into zero tokens, so
                    // they add nothing to the tag totals.
                    totalSentences++;
                    string sInput = file.ReadLine();
                    string[] tokens, tags;
                    SplitTokensAndTags(sInput, out tokens, out tags);
                    string[] labeledTags = TagSequence(tokens);
                    totalTags += tags.Length;
                    for (int i = 0; i < tags.Length; i++)
                    {
                        // Tag comparison ignores case. labeledTags must be at least as long as
                        // tags, or indexing throws.
                        if (string.Equals(tags[i], labeledTags[i], StringComparison.OrdinalIgnoreCase))
                        {
                            correctTags++;
                        }
                    }
                }
            }

            if (totalTags == 0)
            {
                throw new ArgumentException("Input file is not in the right format or does not have data. Could not find any Oracle tags.");
            }

            // For example, 950 correct out of 1000 gives 0.95.
            precision = correctTags / (double)totalTags;
        }
        /// <summary>
        /// Splits the tokens and tags from an input sentence.
        /// </summary>
        /// <param name="inputString">The input string.</param>
        /// <param name="tokens">The tokens.</param>
        /// <param name="tags">The tags.</param>
        public static void SplitTokensAndTags(string inputString, out string[] tokens, out string []tags)
        {
            // Each item must contain "|". An item without one makes split[1] throw
            // IndexOutOfRangeException. With more than one "|", only the first two parts are used,
            // so "a|b|c" gives token "a" and tag "b".
            string[] temp = inputString.Split(_testSplitChars,
                                              StringSplitOptions.RemoveEmptyEntries);
            tokens = new string[temp.Length];
            tags = new string[temp.Length];
            for (int i = 0; i < temp.Length; i++)
            {
                string[] split = temp[i].Split(new char[] { '|' });
                tokens[i] = split[0];
                tags[i] = split[1];
            }
        }

        /// <summary>
        /// Defines functions to use to extract features from tokens.
        /// </summary>
        public class FeatureExtractor
        {
            /// <summary>
            /// Extracts features from the tokens in this string.
            /// </summary>
            /// <param name="tokens">The tokens to evaluate.</param>
            /// <returns>An array of feature sets for each token.</returns>
            public static string[] ExtractFromSequence(string tokens)
            {
                if (string.IsNullOrEmpty(tokens))
                {
                    throw new ArgumentException("Input string can not be null or empty.");
                }

                // A string of only spaces splits into zero tokens, so this overload returns null
                // in that case rather than throwing.
                return ExtractFromSequence(tokens.Split(
                    SplitChars,
                    StringSplitOptions.RemoveEmptyEntries));
            }

            public static string[] ExtractFromSequence(string[] tokens)
            {
                // An empty array gives null, not an empty array, so callers must check for null.
                if (tokens.Length == 0)
                {
                    return null;
                }

                string[] features = new string[tokens.Length];
                for (int i = 0; i < tokens.Length; i++)
                {
                    features[i] = ExtractFromSingleToken(tokens[i]);
                }

                return features;
            }

            /// <summary>
            /// Extracts features from a given token.
            /// </summary>
            /// <param name="token">The token to evaluate.</param>
            /// <returns>The extracted features as a string.</returns>
            public static string ExtractFromSingleToken(string token)
            {
                // Affixes and the case signature are taken from the replaced text, so "a=b" is
                // treated as the 6-character token "a_EQ_b".
                token = token.Replace("=", "_EQ_");
                StringBuilder features = new StringBuilder();
                features.Append(token);
                features.Append("\t");
                features.Append("LC:");
                features.Append(token.ToLowerInvariant());
                features.Append("\t");
                features.Append("casesig:");
                features.Append(GetCaseSignature(token));
                // Emits at most 4 prefix and 4 suffix features. For example, "dogs" gives pref1:d
                // through pref4:dogs and suff1:s through suff4:dogs, while "ox" gives only the
                // length 1 and 2 affixes.
                int maxAffix = token.Length > 4 ? 4 : token.Length;
                for (int i = 1; i <= maxAffix; i++)
                {
                    features.Append("\t");
                    features.Append(PrefixFeatureNames[i]);
                    features.Append(":");
                    features.Append(token.Substring(0, i));
                    features.Append("\t");
                    features.Append(SuffixFeatureNames[i]);
                    features.Append(":");
                    features.Append(token.Substring(token.Length - i, i));
                }

                return features.ToString();
            }

            /// <summary>
            /// The first matching check wins, so reordering changes signatures. For example, "A"
            /// matches the capitalized pattern and returns "Aa" before the all-caps check is
            /// reached.
            /// </summary>
            private static string GetCaseSignature(string token)
            {
                // special case a few common constructs:
                if (token.Equals("'s", StringComparison.Ordinal) ||
                    token.Equals("'re", StringComparison.Ordinal) ||
                    token.Equals("n't", StringComparison.Ordinal))
                {
                    return "aa";
                }

                if (_caseSignatureLower.IsMatch(token))
                {
                    return "aa";
                }

                if (_caseSignatureCapitalized.IsMatch(token))
                {
                    return "Aa";
                }

                if (_caseSignatureAllCaps.IsMatch(token))
                {
                    return "AA";
                }

                if (_caseSignatureAlphanumeric.IsMatch(token))
                {
                    return "A9";
                }

                if (_caseSignatureMixed.IsMatch(token))
                {
                    return "AaAa";
                }

                if (_caseSignaturePunctuation.IsMatch(token))
                {
                    return "punc";
                }

                if (_caseSignatureNumbers.IsMatch(token))
                {
                    return "11";
                }

                if (token.Equals("%", StringComparison.Ordinal))
                {
                    return "%";
                }

                if (token.Equals("$", StringComparison.Ordinal))
                {
                    return "$";
                }

                return "other";
            }

            private static readonly char[] SplitChars = new char[] { ' ' };

            /// <summary>
            /// Index 0 is never read because the affix loop starts at 1. Each array needs at least
            /// 5 entries because the loop goes up to 4.
            /// </summary>
            private static readonly string[] PrefixFeatureNames = {
                                                      "pref0",
                                                      "pref1",
                                                      "pref2",
                                                      "pref3",
                                                      "pref4",
                                                  };
            private static readonly string[] SuffixFeatureNames = {
                                                      "suff0",
                                                      "suff1",
                                                      "suff2",
                                                      "suff3",
                                                      "suff4",
                                                  };

            private static Regex _caseSignatureLower = new Regex(@"^[\p{Ll}][\p{Ll},.\\/\\-]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            private static Regex _caseSignatureCapitalized = new Regex(@"^[\p{Lu}][\p{Ll},.\\/\\-]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            private static Regex _caseSignatureMixed = new Regex(@"^[\p{Lu}][\p{L},.\\/\\-]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            private static Regex _caseSignatureAllCaps = new Regex(@"^[\p{Lu}][\p{Lu},.\\/\\-]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            private static Regex _caseSignatureAlphanumeric = new Regex(@"^[\p{N}\p{L}][\p{N}\p{L},.\\/\\-]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            private static Regex _caseSignatureNumbers = new Regex(@"^[\p{N}.]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            private static Regex _caseSignaturePunctuation = new Regex(@"^[\p{P}]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        }
    }
}
