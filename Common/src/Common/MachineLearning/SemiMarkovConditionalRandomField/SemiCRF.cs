/*
 * Implements a semi-Markov conditional random field that labels token sequences with segments of
 * the form (start, end, label). Candidate segments and label-to-label transitions are turned into
 * boolean and real features, and all their weights share one array: boolean weights first, real
 * weights after them. For each input, ExtractExamples builds a lattice of scored candidates into
 * shared fields. Forward-backward over that lattice gives the log partition and the posteriors
 * that ValueAt turns into a regularized loss and gradient, which Train minimizes, and
 * GuessedLabels runs Viterbi over the same lattice. TrainPR adds a parallel constraint lattice
 * whose weights, kept at or below zero, are fitted per input against given bounds; every per-input
 * method overwrites the same lattice fields.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Common;
using Common.Collections;
using Common.Optimization;
using Common.Numeric;
using Common.Text;


namespace Common.MachineLearning.SemiMarkovConditionalRandomField{

	/// <summary>
	/// This is the main class with all the implementations.
	/// </summary>
	/// <typeparam name="L"></typeparam>
	/// <typeparam name="O"></typeparam>
	/// <typeparam name="C"></typeparam>
	public class SemiCRF<L, O, C> : IDifferentiableFunction
	{

        #region Parameters

        /// <summary>
        /// Produces features for candidate segments; ExtractFeatures registers their names in
        /// _boolFeatures and _realFeatures, and FeaturizedEmission looks them up there.
        /// </summary>
        IFeatureGenerator<SemiCRFExample<L, O, C>> m_featureExtractor;
		/// <summary>
		/// Produces features for label transitions; these share the two feature indexes and the
		/// weight array with segment features, so a name produced by both extractors maps to one
		/// weight.
		/// </summary>
		IFeatureGenerator<SemiCRFTransitionExample<L, O, C>> m_transitionFeatureExtractor;
		/// <summary>
		/// Names of boolean features; position i in this index is position i in _weights.
		/// </summary>
		private Index<string> _boolFeatures;
        public Index<string> BoolFeatures
        {
            get { return _boolFeatures; }
            set { _boolFeatures = value; }
        }

        /// <summary>
        /// Set only through SetConstraints; it featurizes segments for the parallel constraint
        /// lattice built when m_useConstraints is on.
        /// </summary>
        IFeatureGenerator<SemiCRFExample<L, O, C>> m_constraintFeatureExtractor;
		/// <summary>
		/// Names of real-valued constraint features; their positions index _constraintWeights,
		/// _constraintBounds and the gradient from FindConstraintDerivatives directly, with no
		/// offset.
		/// </summary>
		private Index<string> _realConstraintFeatures;
		/// <summary>
		/// Passed as the boolean index when constraint examples are featurized; no method in this
		/// class adds names to it.
		/// </summary>
		private Index<string> _boolConstraintFeatures;
		/// <summary>
		/// Per-input constraint weights, reset to zeros at each FitConstraintAlphas call and kept
		/// at or below zero by its update rule.
		/// </summary>
		double[] _constraintWeights;
		/// <summary>
		/// One bound per constraint feature, in _realConstraintFeatures order;
		/// FindConstraintDerivatives starts each gradient entry at minus its bound, so it reads as
		/// many bounds as there are constraint features.
		/// </summary>
		double[] _constraintBounds;

		/// <summary>
		/// Names of real-valued features; position i here is position i + _boolFeatures.Count in
		/// _weights.
		/// </summary>
		private Index<string> _realFeatures;
        public Index<string> RealFeatures
        {
            get { return _realFeatures; }
            set { _realFeatures = value; }
        }

		/// <summary>
		/// Supplies the candidate segments for each start position, the gold segments of a labeled
		/// input, and MaxSegmentLength, which bounds how far back ExtractExamples sets up start
		/// slots.
		/// </summary>
		IExampleFactory<L, O, C> m_exampleFactory;

		/// <summary>
		/// Maps labels to the integer ids used as columns of every lattice table;
		/// FeaturizedEmission adds any label it has not seen, so the table width can grow from one
		/// input to the next.
		/// </summary>
		private Index<L> _labelIndex;
        public Index<L> LabelIndex
        {
            get { return _labelIndex; }
            set { _labelIndex = value; }
        }

		/// <summary>
		/// Boolean feature weights at [0, bool count), followed by real feature weights; SaveModel,
		/// ReadModel and the gradient code all depend on this layout.
		/// </summary>
		double[] _weights;
        public double[] Weights
        {
            get { return _weights; }
            set { _weights = value; }
        }

		/// <summary>
		/// Acts as the previous label of the first segment on every path; the transition loops
		/// start the current label at id 1, so it never appears as a current label.
		/// </summary>
		L sosLabel;

        #endregion

		private delegate List<L> PossibleLabels(SemiCRFExample<L, O, C> input);

		/// <summary>
		/// Call before calling decode to the readily trained model
		/// </summary>
		/// <param name="boolF"></param>
		/// <param name="realF"></param>
		/// <param name="labelI"></param>
		/// <param name="weights"></param>
		public void SetParams(Index<string> boolF, Index<string> realF, Index<L> labelI, double[] weights) {
			// Weights must follow the layout of the two indexes, with boolean entries first;
			// sosLabelId stays 0, so the given label index should hold the start label at id 0.
			_boolFeatures = boolF;
			_realFeatures = realF;
			_labelIndex = labelI;
			_weights = weights;
		}

		/// <summary>
		/// Constraints to be specified after the training is done
		/// </summary>
		/// <param name="fCExtractor"></param>
		/// <param name="constraintBounds"></param>
		public void SetConstraints(IFeatureGenerator<SemiCRFExample<L, O, C>> fCExtractor, double[] constraintBounds) {
			// Bounds are read by position against _realConstraintFeatures, which TrainPR fills
			// from the first training input.
			m_constraintFeatureExtractor = fCExtractor;
			_constraintBounds = constraintBounds;
		}

		/// <summary>
		/// Constructor for the SemiCRF. You have to specify 
		/// a valid object of type
		/// IFeatureExtractor to describe how to extract features, 
		/// IExampleFactory to tell how
		/// to factorize any input into examples.
		/// </summary>
		/// <param name="fExtractor"></param>
		/// <param name="exampleFactory"></param>
		public SemiCRF(IFeatureGenerator<SemiCRFExample<L, O, C>> fExtractor, 
					   IFeatureGenerator<SemiCRFTransitionExample<L, O, C>> transExtractor, 
		               IExampleFactory<L, O, C> exampleFactory, L sosLabel) 
		{
			m_featureExtractor = fExtractor;
			m_transitionFeatureExtractor = transExtractor;
			m_exampleFactory = exampleFactory;
			this.sosLabel = sosLabel;
			// Feature indexes start empty; Train fills them from gold segmentations, and ReadModel
			// fills them from a model file.
			_boolFeatures = new Index<string>();
			_realFeatures = new Index<string>();
			_labelIndex = new Index<L>();
			// Adding the start label first gives it id 0, which sosLabelId and the row-0 entries
			// of every lattice table assume.
			_labelIndex.Add(sosLabel);
			sosLabelId = 0;
			_realConstraintFeatures = new Index<string>();
			_boolConstraintFeatures = new Index<string>();
		}
		
		/// <summary>
		/// Always 0, because the constructor adds sosLabel to an empty label index before anything
		/// else.
		/// </summary>
		int sosLabelId;

		/// <summary>
		/// L2 strength in ValueAt: it adds _regWeight/2 times the squared norm to the loss and
		/// _regWeight times each weight to the gradient.
		/// </summary>
		double _regWeight = 1;

		/// <summary>
		/// Write the model file here
		/// </summary>
		/// <param name="modelFile"></param>
		public void SaveModel(string modelFile) {
			// Writes the boolean count, one name-tab-weight line per boolean feature, then the
			// real count and its lines; labels are not written.
			using ( StreamWriter sr = new StreamWriter(File.OpenWrite(modelFile)) ) {
				sr.WriteLine(_boolFeatures.Count);
				for (int i = 0; i < _boolFeatures.Count; ++i ) {
					sr.WriteLine(_boolFeatures[i] + "\t" + _weights[i]);
				}
				sr.WriteLine(_realFeatures.Count);
				for (int i = 0; i < _realFeatures.Count; ++i) {
					// A real feature's weight sits at its index plus the boolean count.
					sr.WriteLine(_realFeatures[i] + "\t" + _weights[i + _boolFeatures.Count]);
				}
			}
		}

		/// <summary>
		/// Read the model file here
		/// </summary>
		/// <param name="modelFile"></param>
		public void ReadModel(string modelFile) {
			// Reads the format SaveModel writes; names are appended to the existing indexes, so
			// they line up with the weights only when both indexes start empty, as they do right
			// after construction.
			using (StreamReader sr = new StreamReader(File.OpenRead(modelFile)) ) {
				int nBoolFeats = int.Parse(sr.ReadLine());

				List<double> boolWeights = new List<double>();
				for (int i = 0; i < nBoolFeats; ++i) {
					// Field 0 of a tab-split line is the feature name and field 1 is its weight.
					string[] boolW = sr.ReadLine().Split("\t".ToCharArray());
					_boolFeatures.Add(boolW[0]);
					boolWeights.Add(double.Parse(boolW[1]));
				}

				int nRealFeats = int.Parse(sr.ReadLine());
				// Boolean weights are buffered until now because the array size is known only
				// after the real-count line has been read.
				_weights = new double[nBoolFeats + nRealFeats];
				for (int i = 0; i < nBoolFeats; ++i) { _weights[i] = boolWeights[i]; }

				for (int i = 0; i < nRealFeats; ++i) {
					string[] realW = sr.ReadLine().Split("\t".ToCharArray());
					_realFeatures.Add(realW[0]);
					_weights[i + nBoolFeats] = double.Parse(realW[1]);
				}
			}
			// Freezes both indexes, as Train does once it has collected feature names.
			_boolFeatures.Frozen = true;
			_realFeatures.Frozen = true;
		}

		/// <summary>
		/// Write model to console
		/// </summary>
		public void WriteModelToConsole() {
			// Same format as SaveModel, written to standard output.
			TextWriter tw = Console.Out;
			tw.WriteLine(_boolFeatures.Count);
			for (int i = 0; i < _boolFeatures.Count; ++i) {
				tw.WriteLine(_boolFeatures[i] + "\t" + _weights[i]);
			}
			tw.WriteLine(_realFeatures.Count);
			for (int i = 0; i < _realFeatures.Count; ++i) {
				tw.WriteLine(_realFeatures[i] + "\t" + _weights[i + _boolFeatures.Count]);
			}
		}

		/// <summary>
		/// The input is a sequence of tokens and a possible C-specific global context.
		/// (Supposed to be a sentence).
		/// The output is a list of labels corresponding to the L terminals in the input.
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		public List<Segment<L>> GuessedLabels(SemiCRFGlobalContext<O, C> input) {
			List<Segment<L>> toReturn = new List<Segment<L>>();
			this.currentInput = input;
			// Replaces whatever lattice the shared fields held with this input's lattice, then
			// runs Viterbi: logBest[p][k] is the best score of a path over tokens 0..p-1 whose
			// last segment has label k.
			this.ExtractExamples(this.currentInput);

			this.logBest = new List<double[]>();
			this.bestBackPointers = new List<Pair<int, int>[]>();

			// inputLength+1 rows: row 0 is the empty prefix, and row p+1 holds segments ending at
			// token p.
			for (int i = 0; i <= this.currentInput.inputLength; ++i) {
				double[] temp = new double[this._labelIndex.Count];
				for (int j = 0; j < temp.Length; ++j) { temp[j] = double.NegativeInfinity; }
				this.logBest.Add(temp);
				Pair<int, int>[] backs = new Pair<int, int>[this._labelIndex.Count];
				this.bestBackPointers.Add(backs);
			}

			// Only the start label may head the empty prefix; every other row-0 entry stays at
			// negative infinity.
			logBest[0][sosLabelId] = 0;
			// Ascending order is needed: MoveMaxToPosition(i) reads logBest rows at segment
			// starts, all at or before i, and earlier iterations have finished those rows.
			for (int i = 0; i < this.currentInput.inputLength; ++i) {
				this.MoveMaxToPosition(i);
			}
			
			double optValue = double.NegativeInfinity;
			Pair<int, int> maxPos = default(Pair<int, int>);
			// Picks the best label in the final row; maxPos records the last token index and that
			// label, and on a tie the lower label id wins because the comparison is strict.
			for (int k = 0; k < this._labelIndex.Count; ++k) {
				if (logBest[this.currentInput.inputLength][k] > optValue) {
					optValue = logBest[this.currentInput.inputLength][k];
					maxPos = new Pair<int, int>(this.currentInput.inputLength - 1, k);
				}
			}

			// now i want to go backwards by finding the back points
			List<Pair<int, int>> optPoints = new List<Pair<int, int>>();
			optPoints.Add(maxPos);
			Pair<int, int> tempPos;
			// Back pointers hold (end of the previous segment, its label), and a segment starting
			// at token 0 points back to end -1, which stops the walk. For three tokens split as A
			// over 0-1 and B over 2: (2,B) -> (1,A) -> (-1,start).
			while (true) {
				tempPos = this.bestBackPointers[maxPos.First + 1][maxPos.Second];
				optPoints.Add(tempPos);
				if (tempPos.First == -1) { break; }
				maxPos = tempPos;
			}
			// After reversal, optPoints begins with the (-1, start label) sentinel, so segments
			// are read from index 1.
			optPoints.Reverse();

			int startPos = 0;
			// Each segment starts right after the previous end; the example above yields (0,1,A)
			// and (2,2,B).
			for (int l = 1; l < optPoints.Count; ++l) {
				int endPos = optPoints[l].First;
				int label = optPoints[l].Second;
				toReturn.Add(new Segment<L>(startPos, endPos, this._labelIndex[label]));
				startPos = endPos + 1;
			}

			return toReturn;
		}

        /// <summary>
        /// For evaluation purposes.  This one computes precision, recall and f1.
        /// </summary>
        /// <param name="testData"></param>
        public void Test(IEnumerable<Pair<List<Segment<L>>, SemiCRFGlobalContext<O, C>>> testData, out double numCorrectResponses, 
			out double numResponses, out double numKey, string outtaggedfile)
        {
			// numKey counts gold segments, numResponses counts guessed segments, and
			// numCorrectResponses adds exact matches plus partial credit; precision is
			// numCorrectResponses/numResponses and recall is numCorrectResponses/numKey.
			numCorrectResponses = 0;
			numResponses = 0;
			numKey = 0;

			int cnt = 0;
			
			// Writes one tab-separated line per sentence to outtaggedfile, with each token as
			// token:tag.
			using (StreamWriter sw = new StreamWriter(File.Create(outtaggedfile))) {
				foreach (Pair<List<Segment<L>>, SemiCRFGlobalContext<O, C>> testEx in testData) {
					cnt++;
					try {
						StringBuilder xx = new StringBuilder();
						foreach (O t in testEx.Second.inputSequence) {
							xx.Append(t + "\t");
						}
						Console.Error.WriteLine("Testing on sentence " + xx);
						var gLabels = this.GuessedLabels(testEx.Second);
						StringBuilder taggedLine = new StringBuilder();
						List<O> inp = testEx.Second.inputSequence;

						// The first token of a segment gets B- plus its label and the following
						// tokens get the bare label; tokens in segments whose label matches "O"
						// under CheckLabel keep an empty tag. Example: segment (1,2,PER) over
						// three tokens gives "", "B-PER", "PER".
						string[] chkTags = new string[inp.Count];
						Segment<string> tagO = new Segment<string>(-1, -1, "O");
						for (int i = 0; i < chkTags.Length; ++i) { chkTags[i] = ""; }
						foreach (Segment<L> gtag in gLabels) {
							if (gtag.CheckLabel(tagO)) { continue; }
							chkTags[gtag.startPos] = "B-" + gtag.label;
							for (int i = gtag.startPos + 1; i <= gtag.endPos; ++i) {
								chkTags[i] = gtag.label.ToString();
							}
						}
						for (int i = 0; i < inp.Count; ++i) {
							taggedLine.Append(inp[i].ToString() + ":" + chkTags[i] + "\t");
						}

						// Drops the trailing tab; an empty sentence leaves the empty string.
						string taggedLine_str = "";
						if (taggedLine.Length > 0) {
							taggedLine_str = taggedLine.ToString(0, taggedLine.Length - 1);
						}
						Console.Error.WriteLine(taggedLine_str);

						var corr = testEx.First;
						string gsString = "Guess>>";
						foreach (var guessed in gLabels) {
                            if (guessed.CheckLabel(tagO)) { continue; }
							gsString += "(" + guessed.startPos + "-" + guessed.endPos + "):"
								+ guessed.label + ", ";
							numResponses += 1;
						}
						Console.WriteLine(gsString);

						gsString = "Correct>>";
						// For each gold segment, only the first guess that either equals it or has
						// positive PartiallyMatched overlap counts, adding 1 or that overlap
						// value, so a gold segment adds credit at most once.
						foreach (var ans in corr) {
							if (ans.CheckLabel(tagO)) { continue; }
							gsString += "(" + ans.startPos + "-" + ans.endPos + "):"
								+ ans.label + ", ";
							numKey += 1;
							foreach (var guessed in gLabels) {
								if (ans.Equals(guessed)) {
									numCorrectResponses += 1;
									break;
								}
								double tp = ans.PartiallyMatched(guessed);
								if (tp > 0) {
									numCorrectResponses += tp;
									break;
								}
							}
						}
						Console.WriteLine(gsString);
						sw.WriteLine(taggedLine_str);
						if (cnt % 10 == 0) { Console.Error.WriteLine("Processed sentences " + cnt); }
					}
					catch (System.Exception e) {
						// A failing sentence is logged and the loop moves to the next one; counts
						// already added for that sentence stay.
						Console.Error.WriteLine("Exception " + e.ToString() + " at example " + testEx.Second.ToString());
					}
				}
			}

        }

		/// <summary>
		/// Training with posterior regularization - fits the constraint weights on each input.
		/// </summary>
		/// <param name="trainData"></param>
		public void TrainPR(IEnumerable<Pair<List<Segment<L>>, SemiCRFGlobalContext<O, C>>> trainData)
		{
			// Needs SetConstraints and existing model weights; it turns on the constraint lattice
			// in ExtractExamples and leaves _weights unchanged.
			this.m_trainData = trainData;
			this.m_useConstraints = true;
			bool firstExample = true;
			foreach (Pair<List<Segment<L>>, SemiCRFGlobalContext<O, C>> train
				in trainData) {
				try {
					// This zero array only scores the constraint examples that ExtractExamples
					// builds below; FitConstraintAlphas then swaps in a zero array sized to the
					// constraint features.
					this._constraintWeights = new double[1000];
					this.currentInput = train.Second;
					// Constraint feature names come from the first input's gold segments only,
					// which fixes their order for every later input.
					if (firstExample) {
						this.ExtractConstraintFeatures(train.Second, train.First);
						firstExample = false;
					}
					this.ExtractExamples(train.Second);
					// Fits this input's constraint weights with learning rate 10 for up to 50
					// steps; the next iteration resets them, so nothing carries over between
					// inputs.
					this.FitConstraintAlphas(10, 50);
				}
				catch (System.Exception e) {
					Console.Error.WriteLine("Exception at " + train.Second);
					Console.Error.WriteLine(e.ToString());
				}
			}
		}

		/// <summary>
		/// Part of Posterior Regularization framework - to fit the z lambdas with the 
		/// necessary gradient steps.
		/// </summary>
		/// <param name="lrnRate"></param>
		/// <param name="nSteps"></param>
		private void FitConstraintAlphas(double lrnRate, int nSteps) {
			// Every input starts from all-zero constraint weights.
			this._constraintWeights = new double[this._realConstraintFeatures.Count];
			for (int step = 0; step < nSteps; ++step) {
				double[] cfeatgradients = new double[this._realConstraintFeatures.Count];
				this.FindConstraintDerivatives(cfeatgradients);

				// bebe and l2 are only logged and do not change the update; bebe subtracts
				// currentLogZWC once per constraint weight.
				double bebe = 0;
				for (int i = 0; i < this._constraintWeights.Length; ++i) {
					bebe += this._constraintBounds[i] * this._constraintWeights[i];
					bebe -= this.currentLogZWC;
				}
				Console.Error.WriteLine("Current value " + bebe);

				double l2 = 0;
				foreach (double d in cfeatgradients) {
					l2 += (d * d);
				}
				Console.Error.WriteLine("L2 " + l2);

				// A weight moves to lambda - lrnRate*gradient only when the gradient is nonzero
				// and the result stays at or below zero; otherwise it is left as it is. With rate
				// 10: lambda 0 and gradient 0.3 give -3, and a next gradient of -0.5 would give 2,
				// so -3 is kept.
				bool didImprove = false;
				for (int i = 0; i < this._constraintWeights.Length; ++i) {
					double xx = -this._constraintWeights[i] + lrnRate * cfeatgradients[i];
					if (cfeatgradients[i] != 0 && xx >= 0) {
						this._constraintWeights[i] = -xx;
						didImprove = true;
					}
				}
				// Stops early once a full pass leaves every weight unchanged.
				if (!didImprove) { break; }
			}
		}

		/// <summary>
		/// Another part of PR - to estimate the gradients from constraints too.
		/// </summary>
		/// <param name="cfeatgradients"></param>
		private void FindConstraintDerivatives(double[] cfeatgradients) {
			// Order matters: rescoring with the current constraint weights comes first, then the
			// constrained forward-backward sets the tables and currentLogZWC read below;
			// CheckOkWC's result is only logged.
			this.RescoreConstraintExamples();
			this.ComputeForwardBackwardWithConstraints();
			this.CheckOkWC();
			// Each entry starts at minus its bound and gains the expected feature value under the
			// constrained posterior, ending as E[f] - b.
			for (int i = 0; i < this._constraintBounds.Length; ++i) {
				cfeatgradients[i] = -this._constraintBounds[i];
			}
			int exampleSetsIndex = 0;
			// Constraint examples are paired with model examples only by their positions in the
			// two parallel structures, so the two GetPossibleExamples calls that ExtractExamples
			// makes for each start must yield the same examples in the same order.
			foreach (List<Pair<int, List<FeaturizedExample>>> exampleSets in this.m_allConstraintExamples) {
				int exampleSetIndex = 0;
				foreach (Pair<int, List<FeaturizedExample>> exampleSet in exampleSets) {
					List<FeaturizedExample> emExampleSet = this.m_allExamples[exampleSetsIndex][exampleSetIndex].Second;
					int exampleIndex = 0;
					foreach (FeaturizedExample example in exampleSet.Second) {
						// Log posterior mass of a segment: the constrained prefix into its label
						// at its start, plus its constraint and model scores, plus the constrained
						// suffix after its end; subtracting log Z gives a probability.
						double eval = this.logAlphasTransWC[example.startPosition][example.labelId] + example.Score +
							emExampleSet[exampleIndex].Score +
							this.logBetasTransWC[example.endPosition + 1][example.labelId];
						double prob = Math.Exp(eval - currentLogZWC);
						// Constraint feature indices address the gradient directly, with no
						// boolean-count offset.
						for (int i = 0; i < example.realFeatureIndices.Count; ++i) {
							cfeatgradients[example.realFeatureIndices[i]] +=
								example.realFeatureValues[i] * prob;
						}
						++exampleIndex;
					}
					++exampleSetIndex;
				}
				++exampleSetsIndex;
			}
			Console.Error.WriteLine("Difference " + cfeatgradients[0]);
		}

		/// <summary>
		/// Rescore the examples after updating the bool feature weights.
		/// </summary>
		private void RescoreConstraintExamples() {
			// Scoring passes 0 as the second argument, where scoring with the main weights passes
			// the boolean feature count.
			foreach (List<Pair<int, List<FeaturizedExample>>> exampleList in this.m_allConstraintExamples) {
				foreach (Pair<int, List<FeaturizedExample>> exampleSet in exampleList) {
					foreach (FeaturizedExample example in exampleSet.Second) {
						example.ScoreExample(_constraintWeights, 0);
					}
				}
			}
		}

		/// <summary>
		/// Index into the alpha tables for a segment ending at the given position
		/// </summary>
		/// <param name="endPosition"></param>
		/// <returns></returns>
		private int AlphaIndex(int endPosition) {
			// Row p+1 of the alpha tables holds segments ending at token p; row 0 is the empty
			// prefix.
			return endPosition + 1;
		}

		/// <summary>
		/// Add a value in log space
		/// </summary>
		/// <param name="value"></param>
		/// <param name="othervalue"></param>
		private void LogAdd(ref double value, double othervalue) {
			// Accumulates straight into the caller's table cell through ref; the tables start at
			// negative infinity, the empty log sum.
			value = MyMath.SoftMax(value, othervalue);
		}

		/// <summary>
		/// Do the forward backward with the posterior distribution updaing the bool
		/// feature weights
		/// </summary>
		private void ComputeForwardBackwardWithConstraints() {
			// Same recursion as ComputeForwardBackward, except that each segment score also adds
			// its paired constraint example's score, so all tables and log Z describe the model
			// reweighted by the constraint weights.
			this.logAlphasWC = new List<double[]>();
			this.logAlphasTransWC = new List<double[]>();
			for (int i = 0; i <= this.currentInput.inputLength; ++i) {
				this.logAlphasWC.Add(new double[this._labelIndex.Count]);
				this.logAlphasTransWC.Add(new double[this._labelIndex.Count]);
				for (int j = 0; j < this.logAlphasWC[0].Length; ++j) {
					logAlphasWC[i][j] = double.NegativeInfinity;
					logAlphasTransWC[i][j] = double.NegativeInfinity;
				}
			}
			this.logAlphasWC[0][sosLabelId] = 0;
			for (int i = 1; i < this._labelIndex.Count; ++i) {
				Triple<int, int, int> trip = new Triple<int, int, int>(0, 0, i);
				FeaturizedTransitionExample transExample;
				if (this.m_allTransitionExamples.TryGetValue(trip, out transExample)) {
					this.logAlphasTransWC[0][i] = transExample.Score;
				}
			}

			for (int i = 0; i < this.currentInput.inputLength; ++i) {
				this.MoveForwardToPositionWithConstraints(i);
			}

			// initialize other required data structures
			this.logBetasWC = new List<double[]>();
			this.logBetasTransWC = new List<double[]>();
			for (int i = 0; i <= this.currentInput.inputLength; ++i) {
				this.logBetasWC.Add(new double[this._labelIndex.Count]);
				this.logBetasTransWC.Add(new double[this._labelIndex.Count]);
				for (int j = 0; j < this.logAlphasWC[0].Length; ++j) {
					logBetasWC[i][j] = double.NegativeInfinity;
					logBetasTransWC[i][j] = double.NegativeInfinity;
				}
			}
			for (int i = 1; i < this._labelIndex.Count; ++i) {
				this.logBetasTransWC[this.currentInput.inputLength][i] = 0;
			}
			for (int i = this.currentInput.inputLength - 2; i >= -1; --i) {
				this.MoveBackwardToPositionWithConstraints(i);
			}

			// The constrained log Z sums the final alpha row; CheckOkWC compares it with the
			// backward value at the start label.
			this.currentLogZWC = MyMath.SoftMax(this.logAlphasWC[this.currentInput.inputLength]);
		}

		/// <summary>
		/// Move forward with constraints
		/// </summary>
		/// <param name="endEntityPosition"></param>
		private void MoveForwardToPositionWithConstraints(int endEntityPosition) {
			// go through all exmaples that end at the 'endEntityPosition' and update
			int constraintSetIndex = 0;
			// For each end position, m_allExamplesByEnd and m_allConstraintExamplesByEnd list the
			// same start slots in the same order, so the k-th set and each example inside it line
			// up.
			foreach (Pair<int, List<FeaturizedExample>> exampleSet in m_allExamplesByEnd[endEntityPosition]) {
				int startpos = exampleSet.First;
				int constraintIndex = 0;
				List<FeaturizedExample> ccExampleSet =
					this.m_allConstraintExamplesByEnd[endEntityPosition][constraintSetIndex].Second;
				foreach (FeaturizedExample example in exampleSet.Second) {
					double scoreNow = this.logAlphasTransWC[startpos][example.labelId] + example.Score + ccExampleSet[constraintIndex].Score;
					LogAdd(ref this.logAlphasWC[endEntityPosition + 1][example.labelId], scoreNow);
					++constraintIndex;
				}
				++constraintSetIndex;
			}

			// No segment starts at inputLength, so the last position needs no outgoing
			// transitions.
			if (endEntityPosition + 1 >= this.currentInput.inputLength) { return; }
			for (int label1 = 0; label1 < this._labelIndex.Count; ++label1) {
				for (int label2 = 1; label2 < this._labelIndex.Count; ++label2) {
					Triple<int, int, int> trip = new Triple<int, int, int>(endEntityPosition + 1, label1, label2);
					FeaturizedTransitionExample transExample = null;
					if (this.m_allTransitionExamples.TryGetValue(trip, out transExample)) {
						LogAdd(ref this.logAlphasTransWC[endEntityPosition + 1][label2],
							this.logAlphasWC[endEntityPosition + 1][label1] + transExample.Score);
					}
				}
			}
		}

		/// <summary>
		/// Move backward with constraints
		/// </summary>
		/// <param name="endEntityPosition"></param>
		private void MoveBackwardToPositionWithConstraints(int endEntityPosition) {
			// go through all exmaples that end at the 'endEntityPosition' and update
			int constraintSetIndex = 0;
			// m_allExamples[p] groups the segments starting at p by their end position, so
			// exampleSet.First here is an end position, and startPos + 1 is the row right after
			// that segment.
			foreach (Pair<int, List<FeaturizedExample>> exampleSet in m_allExamples[endEntityPosition + 1]) {
				int startPos = exampleSet.First;
				List<FeaturizedExample> ccExampleSet =
					this.m_allConstraintExamples[endEntityPosition + 1][constraintSetIndex].Second;
				int constraintIndex = 0;
				foreach (FeaturizedExample example in exampleSet.Second) {
					double scoreNow = this.logBetasTransWC[startPos + 1][example.labelId] + example.Score +
						ccExampleSet[constraintIndex].Score;
					LogAdd(ref this.logBetasWC[endEntityPosition + 1][example.labelId], scoreNow);
					++constraintIndex;
				}
				++constraintSetIndex;
			}

			// logBetasTransWC[p][label1] sums, over every label2 that can start at p, the
			// transition score plus the mass from p onward given label2.
			for (int label1 = 0; label1 < this._labelIndex.Count; ++label1) {
				for (int label2 = 1; label2 < this._labelIndex.Count; ++label2) {
					Triple<int, int, int> trip = new Triple<int, int, int>(endEntityPosition + 1, label1, label2);
					FeaturizedTransitionExample transExample = null;
					if (this.m_allTransitionExamples.TryGetValue(trip, out transExample)) {
						LogAdd(ref this.logBetasTransWC[endEntityPosition + 1][label1],
							this.logBetasWC[endEntityPosition + 1][label2] + transExample.Score);
					}
				}
			}
		}

		/// <summary>
		/// Forward backward sanity check for constraints
		/// </summary>
		/// <returns></returns>
		private bool CheckOkWC() {
			// Forward and backward log Z must agree within 0.0001; the values are logged and the
			// comparison is returned.
			double forValue = MyMath.SoftMax(this.logAlphasWC[this.currentInput.inputLength]);
			double backValue = this.logBetasTransWC[0][sosLabelId];
			double difference = Math.Abs(forValue - backValue);
			Console.Error.WriteLine("Forward {0} backward {1}", forValue, backValue);
			return (difference < 0.0001);
		}

		/// <summary>
		/// Forward backward sanity check
		/// </summary>
		/// <returns></returns>
		private bool CheckOk() {
			// InputValue uses a false result only to log a warning.
			double forValue = this.logZForward();
			double backValue = this.logZBackward();
			double difference = Math.Abs(forValue - backValue);
			return (difference < 0.0001);
		}

		/// <summary>
		/// Get the log of the normalization constant (Z) : prerequisite - forward backward done
		/// </summary>
		/// <returns></returns>
		private double logZForward() {
			// Sums the final row over labels, which covers all paths spanning the whole input.
			return MyMath.SoftMax(this.logAlphas[this.currentInput.inputLength]);
		}

		/// <summary>
		/// Get log of Z from backward
		/// </summary>
		/// <returns></returns>
		private double logZBackward() {
			// Mass of everything from position 0 onward, given the start label as the previous
			// label.
			return this.logBetasTrans[0][sosLabelId];
		}

		/// <summary>
		/// Viterbi step : best scores of the segments ending at the position
		/// </summary>
		/// <param name="endEntityPosition"></param>
		private void MoveMaxToPosition(int endEntityPosition) {
			// For each segment ending at endEntityPosition and each previous label that has a
			// transition into it at the segment start, the candidate is best prefix plus segment
			// score plus transition score; the strict comparison keeps the first best found.
			foreach (Pair<int, List<FeaturizedExample>> exampleSet in m_allExamplesByEnd[endEntityPosition]) {
				int startpos = exampleSet.First;
				foreach (FeaturizedExample example in exampleSet.Second) {
					for (int prevLabel = 0; prevLabel < this._labelIndex.Count; ++prevLabel) {
						Triple<int, int, int> trip = new Triple<int, int, int>(startpos, prevLabel, example.labelId);
						FeaturizedTransitionExample transExample = null;
						if (this.m_allTransitionExamples.TryGetValue(trip, out transExample)) {
							double scoreNow = this.logBest[startpos][prevLabel] + example.Score + transExample.Score;
							if (this.logBest[endEntityPosition + 1][example.labelId] < scoreNow) {
								this.logBest[endEntityPosition + 1][example.labelId] = scoreNow;
								// startpos - 1 is where the previous segment ends, and it is -1
								// for a segment starting at token 0.
								this.bestBackPointers[endEntityPosition + 1][example.labelId] =
									new Pair<int, int>(startpos - 1, prevLabel);
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Move forward to position
		/// </summary>
		/// <param name="endEntityPosition"></param>
		private void MoveForwardToPosition(int endEntityPosition) {
			// go through all exmaples that end at the 'endEntityPosition' and update
			foreach (Pair<int, List<FeaturizedExample>> exampleSet in m_allExamplesByEnd[endEntityPosition]) {
				// exampleSet.First is the start position here, and logAlphasTrans[startpos]
				// already holds every prefix ending at startpos-1 plus its transition into the
				// segment's label.
				int startpos = exampleSet.First;
				foreach (FeaturizedExample example in exampleSet.Second) {
					double scoreNow = this.logAlphasTrans[startpos][example.labelId] + example.Score;
					LogAdd(ref this.logAlphas[endEntityPosition + 1][example.labelId], scoreNow);
				}
			}

			// Transitions at endEntityPosition+1 are added only now, after every segment ending
			// just before that position is in logAlphas.
			if (endEntityPosition + 1 >= this.currentInput.inputLength) { return; }
			for (int label1 = 0; label1 < this._labelIndex.Count; ++label1) {
				for (int label2 = 1; label2 < this._labelIndex.Count; ++label2) {
					Triple<int, int, int> trip = new Triple<int, int, int>(endEntityPosition+1, label1, label2);
					FeaturizedTransitionExample transExample = null;
					if ( this.m_allTransitionExamples.TryGetValue(trip, out transExample) ) {
						LogAdd(ref this.logAlphasTrans[endEntityPosition + 1][label2],
							this.logAlphas[endEntityPosition + 1][label1] + transExample.Score);
					}
				}
			}
		}

		/// <summary>
		/// Move backward to position
		/// </summary>
		/// <param name="endEntityPosition"></param>
		private void MoveBackwardToPosition(int endEntityPosition) {
			// go through all exmaples that end at the 'endEntityPosition' and update
			foreach (Pair<int, List<FeaturizedExample>> exampleSet in m_allExamples[endEntityPosition + 1]) {
				// Called for p = inputLength-2 down to -1; row p+1 reads rows after each segment's
				// end, and higher p values have already filled those rows.
				int startpos = exampleSet.First;
				foreach (FeaturizedExample example in exampleSet.Second) {
					double scoreNow = this.logBetasTrans[startpos + 1][example.labelId] + example.Score;
					LogAdd(ref this.logBetas[endEntityPosition + 1][example.labelId], scoreNow);
				}
			}

			// Row 0, with label1 equal to the start label, ends up as the backward log Z.
			for (int label1 = 0; label1 < this._labelIndex.Count; ++label1) {
				for (int label2 = 1; label2 < this._labelIndex.Count; ++label2) {
					Triple<int, int, int> trip = new Triple<int, int, int>(endEntityPosition + 1, label1, label2);
					FeaturizedTransitionExample transExample = null;
					if (this.m_allTransitionExamples.TryGetValue(trip, out transExample)) {
						LogAdd(ref this.logBetasTrans[endEntityPosition + 1][label1],
							this.logBetas[endEntityPosition + 1][label2] + transExample.Score);
					}
				}
			}
		}

		/// <summary>
		/// Forward backward algorithm
		/// </summary>
		private void ComputeForwardBackward() 
		{
			// logAlphas[p+1][k] is the log mass of paths over tokens 0..p whose last segment ends
			// at p with label k; logAlphasTrans[s][k] is the mass of such prefixes ending at s-1
			// plus a transition into k at s.
			this.logAlphas = new List<double[]>();
			this.logAlphasTrans = new List<double[]>();
			for (int i = 0; i <= this.currentInput.inputLength; ++i) {
				this.logAlphas.Add(new double[this._labelIndex.Count]);
				this.logAlphasTrans.Add(new double[this._labelIndex.Count]);
				for (int j = 0; j < this.logAlphas[0].Length; ++j) {
					logAlphas[i][j] = double.NegativeInfinity;
					logAlphasTrans[i][j] = double.NegativeInfinity;
				}
			}
			this.logAlphas[0][sosLabelId] = 0;
			// Row 0 of logAlphasTrans takes the start transitions directly, which equals
			// logAlphas[0][start] (0) plus their scores.
			for (int i = 1; i < this._labelIndex.Count; ++i) {
				Triple<int, int, int> trip = new Triple<int, int, int>(0, 0, i);
				FeaturizedTransitionExample transExample;
				if (this.m_allTransitionExamples.TryGetValue(trip, out transExample)) {
					this.logAlphasTrans[0][i] = transExample.Score;
				}
			}

			// Ascending order is needed, since each step reads logAlphasTrans rows at segment
			// starts that earlier steps have finished.
			for (int i = 0; i < this.currentInput.inputLength; ++i) {
				this.MoveForwardToPosition(i);
			}

			// initialize other required data structures
			this.logBetas = new List<double[]>();
			this.logBetasTrans = new List<double[]>();
			for (int i = 0; i <= this.currentInput.inputLength; ++i) {
				this.logBetas.Add(new double[this._labelIndex.Count]);
				this.logBetasTrans.Add(new double[this._labelIndex.Count]);
				for (int j = 0; j < this.logAlphas[0].Length; ++j) {
					logBetas[i][j] = double.NegativeInfinity;
					logBetasTrans[i][j] = double.NegativeInfinity;
				}
			}
			// A path may end with any real label, so the suffix mass after the last token is log 1
			// = 0 for those labels; the start label is left out.
			for (int i = 1; i < this._labelIndex.Count; ++i) {
				this.logBetasTrans[this.currentInput.inputLength][i] = 0;
			}
			// Starting at inputLength-2 fills the rows down to 0; row inputLength is the base case
			// set above.
			for (int i = this.currentInput.inputLength - 2; i >= -1; --i) {
				this.MoveBackwardToPosition(i);
			}
		}

		/// <summary>
		/// Feature examples for observed sequences
		/// </summary>
		/// <param name="input"></param>
		/// <param name="correctSegments"></param>
		private void GenerateCorrectSequence(SemiCRFGlobalContext<O, C> input, List<Segment<L>> correctSegments) {
			// Featurizes and scores the gold path with the current _weights; the factory's
			// observed examples are enumerated twice, once as segments and once through
			// Transitions for the label changes between them.
			observedEmissions = new List<FeaturizedExample>();
			observedTransitions = new List<FeaturizedTransitionExample>();
			foreach (SemiCRFExample<L, O, C> example in m_exampleFactory.GetObservedExamples(correctSegments, input)) {
				FeaturizedExample featEmExample = this.FeaturizedEmission(example);
				featEmExample.ScoreExample(_weights, _boolFeatures.Count);
				observedEmissions.Add(featEmExample);
			}
			foreach (SemiCRFTransitionExample<L, O, C> example in this.Transitions(m_exampleFactory.GetObservedExamples(correctSegments, input))) {
				FeaturizedTransitionExample featTranExample = this.FeaturizedTransition(example);
				featTranExample.ScoreExample(_weights, _boolFeatures.Count);
				observedTransitions.Add(featTranExample);
			}
		}

		/// <summary>
		/// Feature extractor for the observed sequences
		/// </summary>
		/// <param name="input"></param>
		/// <param name="correctSegments"></param>
		private void ExtractFeatures(SemiCRFGlobalContext<O, C> input, List<Segment<L>> correctSegments) {
			// Registers every feature name produced by the gold segments and their transitions,
			// along with their labels; the first transition comes from sosLabel.
			L previousLabel = this.sosLabel;
			foreach (SemiCRFExample<L, O, C> example in m_exampleFactory.GetObservedExamples(correctSegments, input)) {
				foreach (string f in m_featureExtractor.GetBoolFeatures(example)) {
					this._boolFeatures.Add(f);
				}
				foreach (RealFeature rFt in m_featureExtractor.GetRealFeatures(example)) {
					this._realFeatures.Add(rFt.Name);
				}
				// m_useConstraints is set only by TrainPR, so Train alone collects no constraint
				// names here.
				if (this.m_useConstraints) {
					foreach (RealFeature rFt in m_constraintFeatureExtractor.GetRealFeatures(example)) {
						this._realConstraintFeatures.Add(rFt.Name);
					}
				}
				this._labelIndex.Add(example.currentLabel);

				SemiCRFTransitionExample<L, O, C> transitiveExample = new SemiCRFTransitionExample<L, O, C>();
				transitiveExample.context = example.context;
				transitiveExample.currentLabel = example.currentLabel;
				transitiveExample.previousLabel = previousLabel;
				transitiveExample.startPosition = example.startPosition;
				foreach (string f in this.m_transitionFeatureExtractor.GetBoolFeatures(transitiveExample)) {
					this._boolFeatures.Add(f);
				}
				foreach (RealFeature rFt in m_transitionFeatureExtractor.GetRealFeatures(transitiveExample)) {
					this._realFeatures.Add(rFt.Name);
				}
				previousLabel = example.currentLabel;
			}
		}

		/// <summary>
		/// Extract constraints - order of constraints always same!
		/// </summary>
		/// <param name="input"></param>
		/// <param name="correctSegments"></param>
		private void ExtractConstraintFeatures(SemiCRFGlobalContext<O, C> input, List<Segment<L>> correctSegments) {
			// Collects only real constraint feature names, in the order the gold segments produce
			// them.
			foreach (SemiCRFExample<L, O, C> example in m_exampleFactory.GetObservedExamples(correctSegments, input)) {
				if (this.m_useConstraints) {
					foreach (RealFeature rFt in this.m_constraintFeatureExtractor.GetRealFeatures(example)) {
						this._realConstraintFeatures.Add(rFt.Name);
					}
				}
			}
		}

		/// <summary>
		/// A dummy function that gets featurized examples using the boolFeatures and realFeatures already in place
		/// used by featurizedEmission and featurizedTransition
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="example"></param>
		/// <param name="fGenerator"></param>
		/// <param name="boolFts"></param>
		/// <param name="realFts"></param>
		/// <param name="realFtValues"></param>
		public void Featurize<T>(T example, IFeatureGenerator<T> fGenerator, out List<int> boolFts, out List<int> realFts, out List<double> realFtValues, Index<string> boolIndex, Index<string> realIndex) {
			// fill in the stuff
			boolFts = new List<int>();
			// Names map to positions through the given indexes, and names whose lookup yields -1
			// are dropped; each real value stays paired with its index at the same list position.
			realFts = new List<int>();
			realFtValues = new List<double>();

			foreach (string fStr in fGenerator.GetBoolFeatures(example)) {
				int ft = boolIndex[fStr];
				if (ft > -1) {
					boolFts.Add(ft);
				}
			}

			foreach (RealFeature realFt in fGenerator.GetRealFeatures(example)) {
				int ft = realIndex[realFt.Name];
				if (ft > -1) {
					realFts.Add(ft);
					realFtValues.Add((double)realFt.Value);
				}
			}
		}

		/// <summary>
		/// Get the featurized version of the example
		/// </summary>
		/// <param name="example"></param>
		/// <returns></returns>
		public FeaturizedExample FeaturizedEmission(SemiCRFExample<L, O, C> example) {
			// The end position is inclusive: a segment of length 3 starting at 4 ends at 6.
			List<int> boolFts, realFts;
			List<double> realFtValues;
			this.Featurize(example, this.m_featureExtractor, out boolFts, out realFts, out realFtValues, this._boolFeatures, this._realFeatures);

			// add the current label into the index too
			if (!_labelIndex.Contains(example.currentLabel)) { _labelIndex.Add(example.currentLabel); }
			// The label was added just above if it was missing, so a new label widens the tables
			// for later inputs.
			int label = _labelIndex[example.currentLabel];
			return new FeaturizedExample(example.startPosition, example.startPosition + example.length - 1, label,
				boolFts, realFts, realFtValues);
		}

		/// <summary>
		/// Works like FeaturizedEmission, but features come from the constraint extractor and the
		/// constraint indexes, so the real indices address _constraintWeights.
		/// </summary>
		public FeaturizedExample FeaturizedEmissionConstraint(SemiCRFExample<L, O, C> example) {
			List<int> boolFts, realFts;
			List<double> realFtValues;
			this.Featurize(example, this.m_constraintFeatureExtractor, out boolFts, out realFts, out realFtValues, this._boolConstraintFeatures, this._realConstraintFeatures);

			// add the current label into the index too
			if (!_labelIndex.Contains(example.currentLabel)) { _labelIndex.Add(example.currentLabel); }
			int label = _labelIndex[example.currentLabel];
			return new FeaturizedExample(example.startPosition, example.startPosition + example.length - 1, label,
				boolFts, realFts, realFtValues);
		}

		/// <summary>
		/// Get featurized version of transition
		/// </summary>
		/// <param name="example"></param>
		/// <returns></returns>
		public FeaturizedTransitionExample FeaturizedTransition(SemiCRFTransitionExample<L, O, C> example) {
			List<int> boolFts, realFts;
			List<double> realFtValues;
			this.Featurize(example, this.m_transitionFeatureExtractor, out boolFts, out realFts, out realFtValues, this._boolFeatures, this._realFeatures);
			// Both labels must already be in the label index; unlike FeaturizedEmission, this adds
			// none.
			int prevLabel = _labelIndex[example.previousLabel];
			int label = _labelIndex[example.currentLabel];
			return new FeaturizedTransitionExample(example.startPosition, prevLabel, label,
				boolFts, realFts, realFtValues);
		}

		/// <summary>
		/// Negative log likelihood of the correct segmentation of the input
		/// </summary>
		/// <param name="input"></param>
		/// <param name="correctSegments"></param>
		/// <returns></returns>
		private double InputValue(SemiCRFGlobalContext<O, C> input, List<Segment<L>> correctSegments) {
			// Order matters: the gold path is scored first, then the candidate lattice is built
			// and forward-backward run, all with the _weights that ValueAt has just set; the
			// gradient methods then read these tables and currentLogZ.
			this.currentInput = input;
			this.GenerateCorrectSequence(input, correctSegments);
			this.ExtractExamples(this.currentInput);
			this.ComputeForwardBackward();
			if (!this.CheckOk()) { Console.Error.WriteLine("Large difference found"); }

			double logZ = this.logZForward();
			currentLogZ = logZ;
			double trueValue = 0;

			foreach (FeaturizedExample os in this.observedEmissions) { trueValue += os.Score; }
			foreach (FeaturizedTransitionExample ot in this.observedTransitions) { trueValue += ot.Score; }

			// Loss = log Z minus the gold path score; because Z sums every path in the lattice,
			// this can be negative only when the gold path is not one of them.
			double inValue = -trueValue + logZ;
			if (inValue < 0) { Console.Error.WriteLine("Value smaller than zero!"); }
			return inValue;
		}

		private void IncrementEmissionDerivatives() {
			// Gradient of log Z minus the gold score: each gold feature subtracts its value once,
			// and each candidate segment's features add their value times that segment's posterior
			// probability.
			foreach (FeaturizedExample fex in this.observedEmissions) {
				foreach (int ff in fex.boolFeatures) {
					this.c_gradient[ff] -= 1;
				}
				for (int i = 0; i < fex.realFeatureIndices.Count; ++i) {
					this.c_gradient[fex.realFeatureIndices[i] + this._boolFeatures.Count] -=
						fex.realFeatureValues[i];
				}
			}
			foreach (List<Pair<int, List<FeaturizedExample>>> exampleLists in this.m_allExamples) {
				foreach (Pair<int, List<FeaturizedExample>> exampleSet in exampleLists) {
					foreach (FeaturizedExample example in exampleSet.Second) {
						// The segment's posterior uses the prefix into its label at its start and
						// the suffix after its end.
						double eval = this.logAlphasTrans[example.startPosition][example.labelId] + example.Score +
							this.logBetasTrans[example.endPosition + 1][example.labelId];
						double prob = Math.Exp(eval - this.currentLogZ);
						foreach (int ff in example.boolFeatures) {
							this.c_gradient[ff] += prob;
						}
						for (int i = 0; i < example.realFeatureIndices.Count; ++i) {
							this.c_gradient[example.realFeatureIndices[i] + this._boolFeatures.Count] +=
								example.realFeatureValues[i] * prob;
						}
					}
				}
			}
		}

		private void IncrementTransitionDerivatives() {
			foreach (FeaturizedTransitionExample fex in this.observedTransitions) {
				foreach (int ff in fex.boolFeatures) {
					this.c_gradient[ff] -= 1;
				}
				for (int i = 0; i < fex.realFeatureIndices.Count; ++i) {
					this.c_gradient[fex.realFeatureIndices[i] + this._boolFeatures.Count] -=
						fex.realFeatureValues[i];
				}
			}
			foreach (KeyValuePair<Triple<int, int, int>, FeaturizedTransitionExample> exampleSet in this.m_allTransitionExamples) {
				FeaturizedTransitionExample example = exampleSet.Value;
				// Posterior of a transition at s: prefixes ending at s-1 with the previous label,
				// then the transition, then suffixes from s that start with the current label.
				double eval = this.logAlphas[example.startPosition][example.prevLabelId] + example.Score +
					this.logBetas[example.startPosition][example.labelId];
				double prob = Math.Exp(eval - this.currentLogZ);
				foreach (int ff in example.boolFeatures) {
					this.c_gradient[ff] += prob;
				}
				for (int i = 0; i < example.realFeatureIndices.Count; ++i) {
					this.c_gradient[example.realFeatureIndices[i] + this._boolFeatures.Count] +=
						example.realFeatureValues[i] * prob;
				}

			}
		}

		/// <summary>
		/// the value of the function at x for maximization and assigns to the gradient array.
		/// </summary>
		/// <param name="x"></param>
		/// <param name="gradient"></param>
		/// <returns></returns>
		public double ValueAt(double[] x, double[] gradient) {
			// Loss is (_regWeight/2)·||x||² plus, for each training input, log Z minus the gold
			// score; the gradient is _regWeight·x plus expected minus observed feature values.
			// With _regWeight 1 and x = (1, 2), the penalty is 2.5.
			double regValue = 0;
			for (int i = 0; i < x.Length; ++i) { regValue += (x[i] * x[i]); }
			regValue *= (_regWeight / 2);

			Array.Clear(gradient, 0, gradient.Length);
			for (int i = 0; i < x.Length; ++i) { gradient[i] = x[i] * _regWeight; }

			// c_gradient must already be allocated by Train, with the same length as x.
			Array.Clear(c_gradient, 0, c_gradient.Length);
			// Copying x into _weights first makes every example scored inside InputValue use the
			// point being evaluated.
			for (int i = 0; i < x.Length; ++i) { _weights[i] = x[i]; }
			foreach (Pair<List<Segment<L>>, SemiCRFGlobalContext<O, C>> train in m_trainData) {
				// An input that throws is logged and skipped, but whatever it added before
				// throwing stays.
				try {
					regValue += this.InputValue(train.Second, train.First);
					this.IncrementEmissionDerivatives();
					this.IncrementTransitionDerivatives();
				}
				catch (System.Exception e) {
					Console.Error.WriteLine("Exception at " + e.ToString() + "\t" + train.Second.ToString());
				}
			}

			for (int i = 0; i < c_gradient.Length; ++i) {
				gradient[i] += c_gradient[i];
			}
			Console.Error.WriteLine("Returning loss " + regValue);
			return regValue;
		}

		/// <summary>
		/// something for transition. don't bother about it.
		/// </summary>
		/// <param name="segments"></param>
		/// <returns></returns>
		public IEnumerable<SemiCRFTransitionExample<L, O, C>> Transitions(IEnumerable<SemiCRFExample<L, O, C>> segments) {
			// Lazily pairs each segment with the label of the segment before it, starting from
			// sosLabel; nothing runs until the result is enumerated.
			L previousLabel = this.sosLabel;
			foreach (SemiCRFExample<L, O, C> example in segments) {
				SemiCRFTransitionExample<L, O, C> transitiveExample = new SemiCRFTransitionExample<L, O, C>();
				transitiveExample.context = example.context;
				transitiveExample.startPosition = example.startPosition;
				transitiveExample.currentLabel = example.currentLabel;
				transitiveExample.previousLabel = previousLabel;
				yield return transitiveExample;
				previousLabel = example.currentLabel;
			}
		}

		/// <summary>
		/// Training on input sequences - mainly does feature extraction - must be called before the 
		/// SGD is called for example. There are 2 training versions now - regular CE trainings and 
		/// one with posterior regularization
		/// </summary>
		/// <param name="trainData"></param>
		public void Train(IEnumerable<Pair<List<Segment<L>>, SemiCRFGlobalContext<O, C>>> trainData) 
		{
			// First phase: collects feature names and labels from every gold segmentation; an
			// input that throws is logged and keeps whatever it added before the exception.
			this.m_trainData = trainData;
			foreach (Pair<List<Segment<L>>, SemiCRFGlobalContext<O, C>> train 
				in trainData) {
				try {
					this.ExtractFeatures(train.Second, train.First);
				}
				catch (System.Exception) {
					Console.Error.WriteLine("Exception at " + train.Second.ToString());
				}
			}
			// Freezing here fixes the index sizes that set the weight and gradient lengths below.
			_boolFeatures.Frozen = true;
			_realFeatures.Frozen = true;

			this._weights = new double[this._boolFeatures.Count + this._realFeatures.Count];
			// These 0.1 values do not reach the optimizer: it starts from the all-zero initParams,
			// and ValueAt copies each point it evaluates into _weights.
			for (int i = 0; i < this._weights.Length; ++i) { this._weights[i] = 0.1; }

			// Holds the data part of the gradient; ValueAt clears it and then adds it onto the
			// regularization gradient.
			this.c_gradient = new double[this._boolFeatures.Count + this._realFeatures.Count];
			// used as additional derivative matrix to handle ValueAt properly.
			double[] initParams = new double[this.c_gradient.Length];
			for (int i = 0; i < initParams.Length; ++i) {
				initParams[i] = 0;
			}

			// The optimizer calls ValueAt repeatedly, and its result becomes the model weights.
			Optimizer optim = new Optimizer(10);
			double eps = 0.001;
			double[] optimParams = optim.Minimize(this, eps, initParams);
			this._weights = optimParams;
			WriteModelToConsole();
		}

		// variables related to PR framework are here
		bool m_useConstraints;
		/// <summary>
		/// Constraint lattice grouped by start position, parallel to m_allExamples; it is built
		/// only when m_useConstraints is set.
		/// </summary>
		List<List<Pair<int, List<FeaturizedExample>>>> m_allConstraintExamples;
		/// <summary>
		/// Constraint lattice grouped by end position, parallel to m_allExamplesByEnd.
		/// </summary>
		List<List<Pair<int, List<FeaturizedExample>>>> m_allConstraintExamplesByEnd;
		/// <summary>
		/// Data part of the gradient, sized to the full weight array.
		/// </summary>
		double[] c_gradient;
		/// <summary>
		/// Log Z of the current input from the plain forward pass; the emission and transition
		/// gradient methods read it.
		/// </summary>
		double currentLogZ;
		/// <summary>
		/// Log Z under the constraint weights, set by ComputeForwardBackwardWithConstraints.
		/// </summary>
		double currentLogZWC;
		
		/// <summary>
		/// ValueAt enumerates this again on every call, so the sequence must support enumerating
		/// more than once.
		/// </summary>
		IEnumerable<Pair<List<Segment<L>>, SemiCRFGlobalContext<O, C>>> m_trainData;

		/// <summary>
		/// Row p+1: log mass of prefixes whose last segment ends at token p, per label.
		/// </summary>
		List<double[]> logAlphas;
		/// <summary>
		/// Row s: prefixes ending at s-1 plus a transition into each label at s.
		/// </summary>
		List<double[]> logAlphasTrans;
		/// <summary>
		/// Row p: log mass of a segment with that label starting at p together with everything
		/// after it.
		/// </summary>
		List<double[]> logBetas;
		/// <summary>
		/// Row p: log mass of everything from p onward, given the label of the segment before it.
		/// </summary>
		List<double[]> logBetasTrans;

		/// <summary>
		/// Counterparts of the four plain tables, with constraint scores added to every segment.
		/// </summary>
		List<double[]> logAlphasWC;
		List<double[]> logAlphasTransWC;
		List<double[]> logBetasWC;
		List<double[]> logBetasTransWC;

		/// <summary>
		/// The input whose lattice currently fills the shared tables.
		/// </summary>
		SemiCRFGlobalContext<O, C> currentInput;
		List<FeaturizedExample> observedEmissions;
		List<FeaturizedTransitionExample> observedTransitions;
		/// <summary>
		/// Keyed by (start position, previous label id, label id); holds only pairs where the
		/// previous label can end at start-1 and the label can start at start.
		/// </summary>
		Dictionary<Triple<int, int, int>, FeaturizedTransitionExample> m_allTransitionExamples;
		// stores all of the examples grouped by startPos
		List<List<Pair<int, List<FeaturizedExample>>>> m_allExamples;
		/// <summary>
		/// m_allExamplesByEnd[p] holds one set for each start from p down to p - MaxSegmentLength
		/// (never below 0), each listing the segments that run from that start to p.
		/// </summary>
		List<List<Pair<int, List<FeaturizedExample>>>> m_allExamplesByEnd;
		
		/// <summary>
		/// Viterbi scores, with rows laid out like logAlphas.
		/// </summary>
		List<double[]> logBest;
		/// <summary>
		/// Per row and label: (end of the previous segment, previous label) on the best path.
		/// </summary>
		List<Pair<int, int>[]> bestBackPointers;

		/// <summary>
		/// Extract all examples so that they can be queried subsequently. Different possible sizes of
		/// segment exampels are grouped together in m_allExamples and different examples end at m_allExamplesByEnd[i]
		/// are put together in m_allExamplesByEnd.
		/// </summary>
		/// <param name="input"></param>
		private void ExtractExamples(SemiCRFGlobalContext<O, C> input) {
			// Rebuilds everything for this input; segments and transitions are scored with the
			// current weights, so their scores go stale if _weights change later.
			this.m_allExamples = new List<List<Pair<int, List<FeaturizedExample>>>>();
			this.m_allExamplesByEnd = new List<List<Pair<int, List<FeaturizedExample>>>>();
			if (this.m_useConstraints) {
				this.m_allConstraintExamples = new List<List<Pair<int, List<FeaturizedExample>>>>();
				this.m_allConstraintExamplesByEnd = new List<List<Pair<int, List<FeaturizedExample>>>>();
			}
			Dictionary<int, List<int>> possibleEndLabels = new Dictionary<int, List<int>>();
			Dictionary<int, List<int>> possibleStartLabels = new Dictionary<int, List<int>>();
			
			m_allTransitionExamples = new Dictionary<Triple<int, int, int>, FeaturizedTransitionExample>();
			for (int i = 0; i < input.inputLength; ++i) {
				possibleEndLabels.Add(i, new List<int>());
				possibleStartLabels.Add(i, new List<int>());
			}
			List<int> tempList = new List<int>();
			// Position -1 stands for before the input; only the start label ends there, which
			// produces the start transitions keyed at position 0.
			tempList.Add(this.sosLabelId); possibleEndLabels.Add(-1, tempList);

			int cnt = 0;
			for (int i = 0; i < input.inputLength; ++i) {
				List<Pair<int, List<FeaturizedExample>>> temp = new List<Pair<int, List<FeaturizedExample>>>();
				// Start slots run from i back to i - MaxSegmentLength inclusive; with
				// MaxSegmentLength 2 and i = 1, the slots are starts 1 and 0.
				for (int j = i; j >= i - m_exampleFactory.MaxSegmentLength; --j) {
					if (j < 0) { break; }
					temp.Add(new Pair<int, List<FeaturizedExample>>(j, new List<FeaturizedExample>()));
				}
				this.m_allExamplesByEnd.Add(temp);
			}

			if (this.m_useConstraints) {
				for (int i = 0; i < input.inputLength; ++i) {
					List<Pair<int, List<FeaturizedExample>>> temp = new List<Pair<int, List<FeaturizedExample>>>();
					for (int j = i; j >= i - m_exampleFactory.MaxSegmentLength; --j) {
						if (j < 0) { break; }
						temp.Add(new Pair<int, List<FeaturizedExample>>(j, new List<FeaturizedExample>()));
					}
					this.m_allConstraintExamplesByEnd.Add(temp);
				}
			}

			for (int i = 0; i < input.inputLength; ++i) {
				var allDelta = new List<Pair<int, List<FeaturizedExample>>>();
				var async = new Dictionary<int, List<FeaturizedExample>>();
				IEnumerable<SemiCRFExample<L, O, C>> examples = 
					m_exampleFactory.GetPossibleExamples(i, input);
				foreach (SemiCRFExample<L, O, C> example in examples) {
					// deltaCount is the segment's inclusive end: start i with length 2 gives end
					// i+1.
					int deltaCount = i + example.length - 1;
					cnt++;
					if (cnt % 10 == 0) { Console.Error.WriteLine("Processed examples " + cnt); }
					// Records which labels can start at i and end at each position; these restrict
					// the transitions built at the end.
					FeaturizedExample featEx = this.FeaturizedEmission(example);
					if (!possibleStartLabels[i].Contains(featEx.labelId)) {
						possibleStartLabels[i].Add(featEx.labelId);
					}
					if (!possibleEndLabels[featEx.endPosition].Contains(featEx.labelId)) {
						possibleEndLabels[featEx.endPosition].Add(featEx.labelId);
					}
					featEx.ScoreExample(_weights, _boolFeatures.Count);
					List<FeaturizedExample> temp = null;
					if (!async.TryGetValue(deltaCount, out temp)) {
						temp = new List<FeaturizedExample>();
						async.Add(deltaCount, temp);
					}
					temp.Add(featEx);
					// also put it in the Ends list
					foreach (Pair<int, List<FeaturizedExample>> set in this.m_allExamplesByEnd[featEx.endPosition]) {
						if (set.First.Equals(featEx.startPosition)) {
							set.Second.Add(featEx);
							break;
						}
					}
				}
				// m_allExamples[i] gets one pair per distinct end, in the dictionary's enumeration
				// order, and the constraint pass must reproduce that layout for the index-based
				// pairing.
				foreach (KeyValuePair<int, List<FeaturizedExample>> kv in async) {
					allDelta.Add(new Pair<int, List<FeaturizedExample>>(kv.Key, kv.Value));
				}
				this.m_allExamples.Add(allDelta);
			}

			// A second pass over the factory's output builds constraint examples scored with
			// _constraintWeights; its layout must match the first pass entry for entry.
			if (this.m_useConstraints) {
				for (int i = 0; i < input.inputLength; ++i) {
					var allConstraintDelta = new List<Pair<int, List<FeaturizedExample>>>();
					var cAsync = new Dictionary<int, List<FeaturizedExample>>();
					IEnumerable<SemiCRFExample<L, O, C>> examples =
						m_exampleFactory.GetPossibleExamples(i, input);
					foreach (SemiCRFExample<L, O, C> example in examples) {
						int deltaCount = i + example.length - 1;
						cnt++;
						if (cnt % 10 == 0) { Console.Error.WriteLine("Processed examples " + cnt); }
						FeaturizedExample featExp = this.FeaturizedEmissionConstraint(example);
						featExp.ScoreExample(_constraintWeights, 0);
						List<FeaturizedExample> temp = null;
						if (!cAsync.TryGetValue(deltaCount, out temp)) {
							temp = new List<FeaturizedExample>();
							cAsync.Add(deltaCount, temp);
						}
						temp.Add(featExp);
						// also put it in the Ends list
						foreach (Pair<int, List<FeaturizedExample>> set in this.m_allConstraintExamplesByEnd[featExp.endPosition]) {
							if (set.First.Equals(featExp.startPosition)) {
								set.Second.Add(featExp);
								break;
							}
						}
					}
					foreach (KeyValuePair<int, List<FeaturizedExample>> kv in cAsync) {
						allConstraintDelta.Add(new Pair<int, List<FeaturizedExample>>(kv.Key, kv.Value));
					}
					this.m_allConstraintExamples.Add(allConstraintDelta);
				}
			}

			// Transitions at i link each label that can end at i-1 to each label that can start at
			// i; for i = 0, the only previous label is the start label.
			for (int i = 0; i < input.inputLength; ++i) {
				foreach (int lbl1 in possibleEndLabels[i - 1]) {
					foreach (int lbl2 in possibleStartLabels[i]) {
						SemiCRFTransitionExample<L, O, C> transExample = new SemiCRFTransitionExample<L, O, C>();
						transExample.currentLabel = this._labelIndex[lbl2];
						transExample.previousLabel = this._labelIndex[lbl1];
						transExample.startPosition = i;
						transExample.context = input;
						FeaturizedTransitionExample featTransExample = this.FeaturizedTransition(transExample);
						featTransExample.ScoreExample(_weights, _boolFeatures.Count);
						// The Contains checks above keep each label once per position, so no key
						// repeats and Dictionary.Add cannot meet a duplicate.
						m_allTransitionExamples.Add(new Triple<int, int, int>(i, lbl1, lbl2),
							featTransExample);
					}
				}
			}
		}

	}
}
