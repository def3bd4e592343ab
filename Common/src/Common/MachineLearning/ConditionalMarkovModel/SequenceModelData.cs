/*
 * Holds a trained conditional Markov tagging model and moves it to and from a text format with one
 * value per line, either plain or gzip-compressed. The model is made of sizes, the label, feature
 * and word vocabularies, the weight vector, and per-word lists of allowed labels with optional
 * precomputed scores. Both loading paths end in ReadModel, and both saving paths end in
 * WriteModel(StreamWriter), so those two must keep the same field order. Reading also accepts an
 * older variant without per-word data, in which every label is allowed for every word. Writing
 * always emits the extended variant with the skip-flag line.
 */
using System;
using System.Linq;
using System.IO;

namespace Common.MachineLearning.ConditionalMarkovModel
{
    using Common.Text;

    public class SequenceModelData
    {
        #region Stored member variables 
        // Model parameters
        public int Order { get; internal set; }             // From context length
        /// <summary>
        /// Count of real labels only. The start symbol "&lt;s&gt;", encoded after them in
        /// TargetVocab, is not included. SequenceModel uses this value itself as the start
        /// candidate's outcome.
        /// </summary>
        public int Outcomes { get; internal set; }          // Number of labels
        public int EmitFeatures { get; internal set; }      // Emission features
        /// <summary>
        /// SequenceModel reads weights at featureIndex + outcome * TotalFeatures, so this is the
        /// width of each label's block in Params.
        /// </summary>
        public int TotalFeatures { get; internal set; }     // Emission features * Transition features  
        //
        // Model data
        public Vocab InputVocab { get; internal set; }        // Input vocabulary
        public Vocab TargetVocab { get; internal set; }       // Labels
        public Vocab FeatureVocab { get; internal set; }      // Feature name vocabulary
        public double[] Params { get; internal set; }       // Weight vector
        //
        // Caches
        public int[] RareInputOutcomes { get; internal set; }  // Viable labels for rare words
        /// <summary>
        /// Row i holds the allowed label ids for input word i. InputOutcomeCache row i, when
        /// present, holds one precomputed emission score for each entry of that row, in the same
        /// order.
        /// </summary>
        public int[][] InputOutcomes { get; internal set; }     // All viable labels for all words
        double[][] _inputOutcomeCache = null;
        public double[][] InputOutcomeCache
        {
            get { return _inputOutcomeCache; }
            internal set { _inputOutcomeCache = value; }
        }
        /// <summary>
        /// When true, cache rows are neither read nor written and stay null, and SequenceModel
        /// computes emission scores from features instead.
        /// </summary>
        public bool SkipOutcomeCache { get; internal set; }     // Whether to look up cached outcomes for words
        #endregion

        #region File I/O
        /// <summary>
        /// compressed chooses between plain text and a gzip stream; both paths end in the same
        /// ReadModel parser.
        /// </summary>
        public SequenceModelData(string modelFile, bool compressed)
        {
            if (!compressed)
            {
                using (var sr = new StreamReader(modelFile))
                {
                    ReadModel(sr);
                }
            }
            else
            {
                ReadCompressedModel(modelFile);
            }
        }

        /// <summary>
        /// Leaves every property unset, so the builder must fill them all before WriteModel or
        /// SequenceModel uses the object.
        /// </summary>
        internal SequenceModelData()
        {}

        /// <summary>
        /// Load a compressed model
        /// </summary>
        /// <param name="file"></param>
        private void ReadCompressedModel(string file)
        {
            // FileShare.Read lets other readers open the same model file at the same time.
            using (var stream = new FileStream(file,
                                    FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var gzipper = new System.IO.Compression.GZipStream(
                                    stream, System.IO.Compression.CompressionMode.Decompress))
            using (StreamReader sr = new StreamReader(gzipper))
            {
                ReadModel(sr);
            }
        }

        /// <summary>
        /// Store the model in a file
        /// </summary>
        /// <param name="file"></param>
        public void WriteModel(string file, bool compressed)
        {
            // FileMode.Create overwrites any existing file of that name.
            using (var stream = new FileStream(file, FileMode.Create,
                                                    FileAccess.Write, FileShare.None))
            {
                if (!compressed)
                {
                    using (StreamWriter sw = new StreamWriter(stream))
                    {
                        WriteModel(sw);
                    }
                }
                else
                {
                    // The nested using blocks dispose the writer first, then the gzip stream, then
                    // the file. This way buffered text is flushed and the gzip trailer is written
                    // while the file is still open.
                    using (var gzipper = new System.IO.Compression.GZipStream(
                                            stream, System.IO.Compression.CompressionMode.Compress))
                    using (StreamWriter sw = new StreamWriter(gzipper))
                    {
                        WriteModel(sw);
                    }
                }
            }
        }


        /// <summary>
        /// Load the model from a StreamReader
        /// </summary>
        /// <param name="sr"></param>
        private void ReadModel(StreamReader sr)
        {
            // Variant: whether or not the input outcomes data is present
            bool bExtended;
            // The first line selects the variant. Any other value throws, including the null
            // returned for an empty file, which falls to the default case.
            var sVariant = sr.ReadLine();
            switch (sVariant)
            {
                case "ConditionalMarkovModel":
                    bExtended = false;
                    break;
                case "ConditionalMarkovModel_WithOutcomes":
                    bExtended = true;
                    break;
                default:
                    throw new Exception("Invalid file format -- unexpected first line " + sVariant);
            }

            // Next line is usually the Markov order.
            // But, if it begins with "skip", we have extra data
            var sSkipOutcomeCacheMessage = sr.ReadLine();
            // Files written by WriteModel put a flag line here, such as SkipOutcomeCache=True;
            // older files go straight to the order.
            if (sSkipOutcomeCacheMessage.StartsWith( "skip", StringComparison.InvariantCultureIgnoreCase ))
            {
                // The flag value is the text after the first '='. With no '=', IndexOf returns -1,
                // the whole line is parsed, and bool.Parse throws.
                SkipOutcomeCache = bool.Parse(sSkipOutcomeCacheMessage.Substring(sSkipOutcomeCacheMessage.IndexOf( '=' ) + 1));
                Order = int.Parse(sr.ReadLine());
            }
            else
            {
                Order = int.Parse(sSkipOutcomeCacheMessage);
            }

            // Outcome vocabulary
            this.Outcomes = int.Parse(sr.ReadLine());
            this.TargetVocab = new Vocab( false );
            for (var i = 0; i < this.Outcomes; i++)
            {
                this.TargetVocab.Encode(sr.ReadLine());
            }
            // Encoded after the Outcomes labels and outside that count. WriteModel's label loop
            // stops at Outcomes, so it never writes this entry, and each load adds it again.
            this.TargetVocab.Encode("<s>");

            // Feature vocabulary
            this.EmitFeatures = int.Parse(sr.ReadLine());
            this.FeatureVocab = new Vocab( false );
            for (var i = 0; i < this.EmitFeatures; i++)
            {
                this.FeatureVocab.Encode(sr.ReadLine());
            }

            // Emission feature * previous+outcome combination
            this.TotalFeatures = int.Parse(sr.ReadLine());

            // Parameter vector
            var numParams = int.Parse(sr.ReadLine());
            // One weight per line, in file order; nothing here ties numParams to TotalFeatures.
            this.Params = new double[numParams];
            for (var i = 0; i < numParams; i++)
            {
                this.Params[i] = double.Parse(sr.ReadLine());
            }

            // Load a pre-counted file
            if (bExtended)
            {
                // Memorise all outcomes for OOV words
                var oovLabels = int.Parse(sr.ReadLine());
                // oovLabels is reused below as the per-token label count.
                this.RareInputOutcomes = new int[oovLabels];
                for (var i = 0; i < oovLabels; i++)
                {
                    this.RareInputOutcomes[i] = int.Parse(sr.ReadLine());
                }

                // Memorise outcomes per-token  
                var iInputVocab = int.Parse(sr.ReadLine());
                // Both per-token arrays are sized from the declared vocabulary count and filled at
                // index i as each token's lines are read.
                this.InputOutcomes = new int[iInputVocab][];
                this.InputOutcomeCache = new double[iInputVocab][];
                this.InputVocab = new Vocab( false );
                for (var i = 0; i < iInputVocab; i++)
                {
                    // Read each token and the number of its legal outcomes
                    this.InputVocab.Encode(sr.ReadLine());
                    
                    oovLabels = int.Parse(sr.ReadLine());
                    this.InputOutcomes[i] = new int[oovLabels];
                    for (var j = 0; j < oovLabels; j++)
                    {
                        this.InputOutcomes[i][j] = int.Parse(sr.ReadLine());
                    }
                    // Score lines are present only when the flag allows. Otherwise the cache row
                    // stays null and the next line is the next token.
                    if (!this.SkipOutcomeCache)
                    {
                        this.InputOutcomeCache[i] = new double[oovLabels];
                        for (var j = 0; j < oovLabels; j++)
                        {
                            this.InputOutcomeCache[i][j] = double.Parse(sr.ReadLine());
                        }
                    }
                }
            }
            // Otherwise, every outcome is viable for every input
            else
            {
                this.InputVocab = new Vocab( false );
                // With no per-word data, every lookup falls back to RareInputOutcomes, which is
                // filled with all labels in order; for example, Outcomes 3 gives {0, 1, 2}.
                this.InputOutcomes = null;
                this.RareInputOutcomes = new int[this.Outcomes];
                for (var i = 0; i < this.Outcomes; i++)
                {
                    this.RareInputOutcomes[i] = i;
                }
            }
        }

        /// <summary>
        /// Store the model in a StreamWriter
        /// </summary>
        /// <param name="sw"></param>
        public void WriteModel(StreamWriter sw)
        {
            // Always writes the extended layout, in exactly the order ReadModel expects, so
            // RareInputOutcomes, InputVocab and InputOutcomes must all be set.
            sw.WriteLine("ConditionalMarkovModel_WithOutcomes");
            // bool formats as True or False, which both the reader's case-insensitive "skip"
            // prefix check and bool.Parse accept.
            sw.WriteLine($"SkipOutcomeCache={this.SkipOutcomeCache}");
            sw.WriteLine(this.Order);
            sw.WriteLine(this.Outcomes);
            for (var i = 0; i < this.Outcomes; i++)
            {
                sw.WriteLine(this.TargetVocab[i]);
            }
            // The label loop above stops at Outcomes, so "<s>" is not written; the feature count
            // comes from the vocabulary itself.
            sw.WriteLine(this.FeatureVocab.Count);
            for (var i = 0; i < this.FeatureVocab.Count; i++)
            {
                sw.WriteLine(this.FeatureVocab[i]);
            }
            sw.WriteLine(this.TotalFeatures);
            sw.WriteLine(this.Params.Length);
            for (var i = 0; i < this.Params.Length; i++)
            {
                sw.WriteLine(this.Params[i]);
            }
            sw.WriteLine(this.RareInputOutcomes.Length);
            for (var i = 0; i < this.RareInputOutcomes.Length; i++)
            {
                sw.WriteLine(this.RareInputOutcomes[i]);
            }
            sw.WriteLine(this.InputVocab.Count);
            for (var i = 0; i < this.InputVocab.Count; i++)
            {
                sw.WriteLine(this.InputVocab[i]);
                sw.WriteLine(this.InputOutcomes[i].Length);
                foreach (var x in this.InputOutcomes[i])
                {
                    sw.WriteLine(x);
                }
                // Cache rows are written only when the flag is off, matching the reader, and in
                // that case every word's row must be non-null.
                if (!this.SkipOutcomeCache)
                {
                    foreach (double x in this.InputOutcomeCache[i])
                    {
                        sw.WriteLine(x);
                    }
                }
            }
        }
        #endregion 
    }
}
