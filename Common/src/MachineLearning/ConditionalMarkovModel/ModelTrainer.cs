/*
 * Trains a conditional Markov sequence model in which each row's target is predicted by a softmax
 * over that row's allowed outcomes. Each outcome is scored from the row's features plus, when
 * Order > 1, one indicator for the previous Order - 1 targets. The constructors size the weight
 * vector, build per-input outcome lists, minimize the negative log-likelihood that ValueAt
 * computes (wrapped with dPrior), and then fill an outcome-score cache from the learned Params.
 * That order matters: ValueAt needs InputVocabMapping and the outcome lists, and the cache reads
 * Params.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.Numeric;
using Common.Text;
using Common.Optimization;
using Common.Collections;
using Common.Utils;

namespace Common.MachineLearning.ConditionalMarkovModel
{
  public class ModelTrainer : IDifferentiableFunction
  {
    internal Data Dataset;

    /// <summary>
    /// Mapping that tracks the index mapping in the final vocab.
    /// </summary>
    internal int[] InputVocabMapping;

    public SequenceModelData ModelData
    {
      get;
      private set;
    }

    public ModelTrainer(Data d, SequenceModel.FeatureExtractor fe, int iOrder, double dPrior, int outcomeThresh)
    {
      Dataset = d;
      ModelData = new SequenceModelData()
      {
        Outcomes = d.TargetVocab.Count,
        EmitFeatures = d.FeatureVocab.Count,
        Order = iOrder,
        TargetVocab = d.TargetVocab,
        FeatureVocab = d.FeatureVocab,
        SkipOutcomeCache = false
      };
      // The Markov feature count is (Outcomes + 1)^(Order - 1), where the extra value marks
      // sequence start; for example, Outcomes 3 and Order 3 give 4, then 16.
      int mFeat = 0;
      if (iOrder > 1)
      {
        mFeat = ModelData.Outcomes + 1;
        for (int i = 2; i < ModelData.Order; i++)
          mFeat *= (ModelData.Outcomes + 1);
      }

      ModelData.TotalFeatures = d.FeatureVocab.Count + mFeat;
      // Weights form one block of TotalFeatures per outcome, so Dimension is Outcomes *
      // TotalFeatures.
      int Dimension = d.TargetVocab.Count * ModelData.TotalFeatures;
      Console.WriteLine("base features = {0}; markov features = {1}; total features = {2}; total dimension = {3}", ModelData.EmitFeatures, mFeat, ModelData.TotalFeatures, Dimension);
      BuildOutcomeDictionary(d, outcomeThresh);
      OptimizeParameters(dPrior, Dimension);

      BuildOutcomeCache(fe);
    }

    /// <summary>
    /// This matches the other constructor except that SkipOutcomeCache is true, which lets the
    /// rich-extractor BuildOutcomeCache return without building a cache.
    /// </summary>
    public ModelTrainer(Data d, SequenceModel.RichFeatureExtractor fe, int iOrder, double dPrior, int outcomeThresh)
    {
      Dataset = d;
      ModelData = new SequenceModelData()
      {
        Outcomes = d.TargetVocab.Count,
        EmitFeatures = d.FeatureVocab.Count,
        Order = iOrder,
        TargetVocab = d.TargetVocab,
        FeatureVocab = d.FeatureVocab,
        SkipOutcomeCache = true
      };
      int mFeat = 0;
      if (iOrder > 1)
      {
        mFeat = ModelData.Outcomes + 1;
        for (int i = 2; i < ModelData.Order; i++)
          mFeat *= (ModelData.Outcomes + 1);
      }

      ModelData.TotalFeatures = d.FeatureVocab.Count + mFeat;
      int Dimension = d.TargetVocab.Count * ModelData.TotalFeatures;
      Console.WriteLine("base features = {0}; markov features = {1}; total features = {2}; total dimension = {3}", ModelData.EmitFeatures, mFeat, ModelData.TotalFeatures, Dimension);
      BuildOutcomeDictionary(d, outcomeThresh);
      OptimizeParameters(dPrior, Dimension);

      BuildOutcomeCache(fe);
    }

    /// <summary>
    /// Inputs seen at least outcomeThresh times each get their own list of the targets observed
    /// with them, while targets of all other inputs are pooled into one shared list. For example,
    /// with threshold 5, an input seen 7 times keeps its own list and one seen twice feeds the
    /// pool.
    /// </summary>
    private void BuildOutcomeDictionary(Data d, int outcomeThresh)
    {
      int[] typeFrequencies = new int[d.InputVocab.Count];
      foreach (var input in d.Inputs)
        if (input != -1)
          typeFrequencies[input]++;

      Counter<int> RareInputOutcomes = new Counter<int>();
      var rareOutcomes = RareInputOutcomes;
      AutoInitDict<int, Counter<int>> rareOutcomeCounts = new AutoInitDict<int, Counter<int>>(() => new Counter<int>());

      foreach (var h in PairEnum<int, int>.E(d.Inputs, d.Targets))
      {
        if (h.First == -1)
          continue;

        if (typeFrequencies[h.First] >= outcomeThresh)
          rareOutcomeCounts[h.First].Increment(h.Second);
        else
          rareOutcomes.Increment(h.Second);
      }

      // With no pooled targets, the shared list falls back to every outcome, so unmatched inputs
      // can still take any target.
      if (rareOutcomes.Count == 0)
      {
        ModelData.RareInputOutcomes = new int[ModelData.Outcomes];
        for (int i = 0; i < ModelData.Outcomes; i++)
          ModelData.RareInputOutcomes[i] = i;
      }
      else
        ModelData.RareInputOutcomes = rareOutcomes.Keys.ToArray();

      ModelData.InputVocab = new Vocab(false);
      ModelData.InputOutcomes = new int[rareOutcomeCounts.Count][];

      foreach (var kvp in rareOutcomeCounts)
      {
        // The slot is taken from Count before Encode, so each outcome list sits at the id its
        // input receives in the new vocabulary.
        ModelData.InputOutcomes[ModelData.InputVocab.Count] = kvp.Value.Keys.ToArray();
        ModelData.InputVocab.Encode(d.InputVocab[kvp.Key]);
      }

      // Translates original input ids into the reduced vocabulary that ValueAt uses to pick
      // outcome lists.
      InputVocabMapping = new int[d.InputVocab.Count];
      for (int i = 0; i < d.InputVocab.Count; i++)
        InputVocabMapping[i] = ModelData.InputVocab.Lookup(d.InputVocab[i]);

      Console.WriteLine("tokens        : {0}", d.Inputs.Count);
      Console.WriteLine("types         : {0}", d.InputVocab.Count);
      Console.WriteLine("non-rare types: {0}", ModelData.InputVocab.Count);
      Console.WriteLine("rare outcomes : {0}", ModelData.RareInputOutcomes.Map(i => d.TargetVocab[i]).Join(" "));
    }

    private void OptimizeParameters(double dPrior, int dimension)
    {
      double[] X = new double[dimension];
      var f = new LogGaussianPriorWrapper(this, dPrior);
      // A coarse RProp pass to tolerance 1e-2 supplies the starting point for a tighter second
      // minimization at 1e-4, whose result becomes Params.
      X = new RProp() { ConvergenceTolerance = 1e-2 }.Minimize(f, X);
      ModelData.Params = new Optimizer(5).Minimize(f, 1e-4, X);
    }

    /// <summary>
    /// Precomputes, for each kept input, the score of each allowed outcome from the features fe
    /// produces for that input's string, looking features up rather than adding them.
    /// </summary>
    private void BuildOutcomeCache(SequenceModel.FeatureExtractor fe)
    {
      ModelData.InputOutcomeCache = new double[ModelData.InputVocab.Count][];
      for (int i = 0; i < ModelData.InputVocab.Count; i++)
      {
        string featureData = fe(ModelData.InputVocab[i]);
        List<Pair<int, double>> Features = new List<Pair<int, double>>();

        foreach (string feature in featureData.Split('\t'))
          Features.Add(Helpers.ParseFeature(feature, ModelData.FeatureVocab, true));

        double[] InputOutcomes = ModelData.InputOutcomeCache[i] = new double[ModelData.InputOutcomes[i].Length];

        for (int currentOutcome = 0; currentOutcome < InputOutcomes.Length; currentOutcome++)
        {
          int Outcome = ModelData.InputOutcomes[i][currentOutcome];

          // Outcome o's weights start at TotalFeatures * o; for example, TotalFeatures 20 and
          // outcome 2 start at index 40.
          int Offset = ModelData.TotalFeatures * Outcome;

          double weight = 0;
          foreach (var Feature in Features)
            weight += ModelData.Params[Feature.First + Offset] * Feature.Second;

          InputOutcomes[currentOutcome] = weight;
        }
      }
    }

    private void BuildOutcomeCache(SequenceModel.RichFeatureExtractor fe)
    {
      if (ModelData.SkipOutcomeCache)
        return;
      throw new NotImplementedException("Outcome cache is not supported with rich feature extractor");
    }

    #region IDifferentiableFunction Members

    /// <summary>
    /// Returns the negative conditional log-likelihood over all rows and adds its gradient,
    /// expected minus observed feature values, into gradient. Rows with a single allowed outcome
    /// add nothing to the value.
    /// </summary>
    public double ValueAt(double[] input, double[] gradient)
    {
      int Outcomes = ModelData.Outcomes;
      int Order = ModelData.Order;
      int EmitFeatures = ModelData.EmitFeatures;
      int TotalFeatures = ModelData.TotalFeatures;

      double[] outcomeScores = new double[Outcomes];
      // The history starts filled with Outcomes, the start-of-sequence value; an Order below 1
      // makes this length negative and throws.
      int[] past = new int[Order - 1];
      for (int i = 0; i < past.Length; i++)
        past[i] = Outcomes;
      double value = 0;
      for (int n = 0; n < Dataset.Offsets.Count - 1; n++)
      {
        // A row with no features, such as a blank-line break, resets the history and is skipped.
        if (Dataset.Offsets[n] == Dataset.Offsets[n + 1])
        {
          for (int i = 0; i < past.Length; i++)
            past[i] = Outcomes;
          continue;
        }

        double currentTokenWeight = 1;
        double currentValue = 0;
        // Encodes the history as a base-(Outcomes + 1) number placed after the emission features;
        // for example, Outcomes 3 and past [1, 2] give 1 + 4 * 2 = 9, so the index is EmitFeatures
        // + 9.
        int MarkovFeat = Helpers.ComputeMarkovFeat(past, ModelData.Outcomes, EmitFeatures);
        int InputIndex = Dataset.Inputs[n] == -1 ? -1 : InputVocabMapping[Dataset.Inputs[n]];
        int[] outcomes;
        if (InputIndex == -1)
          outcomes = ModelData.RareInputOutcomes;
        else
          outcomes = ModelData.InputOutcomes[InputIndex];
        int currentOutcomeCount = outcomes.Length;
        double partition;
        // A single allowed outcome has probability 1, so its score is not computed and no loss is
        // added.
        if (currentOutcomeCount == 1)
        {
          partition = 0;
          outcomeScores[0] = 0;
        }
        else
        {
          for (int currentOutcome = 0; currentOutcome < currentOutcomeCount; currentOutcome++)
          {
            int sampOutcome = outcomes[currentOutcome];
            int offsetOutcome = TotalFeatures * sampOutcome;
            double current = Order > 1 ? input[MarkovFeat + offsetOutcome] : 0;
            for (int i = Dataset.Offsets[n]; i < Dataset.Offsets[n + 1]; i++)
              current += input[Dataset.Features[i].First + offsetOutcome] * Dataset.Features[i].Second;

            if (sampOutcome == Dataset.Targets[n])
              currentValue -= current;

            outcomeScores[currentOutcome] = current;
          }

          // partition serves as the log normalizer, since each probability below is exp(score -
          // partition).
          partition = MathExt.SoftMax(outcomeScores, currentOutcomeCount);
          currentValue += partition;
          value += currentValue * currentTokenWeight;
        }

        // Adds each outcome's feature values weighted by its probability, then subtracts the
        // observed target's values, giving the softmax gradient.
        for (int currentOutcome = 0; currentOutcome < currentOutcomeCount; currentOutcome++)
        {
          int sampOutcome = outcomes[currentOutcome];
          double probability = currentOutcomeCount == 1 ? 1 : Math.Exp(outcomeScores[currentOutcome] - partition);
          int offsetOutcome = TotalFeatures * sampOutcome;

          //Track markov feature
          if (Order > 1)
            gradient[MarkovFeat + offsetOutcome] += probability * currentTokenWeight;

          for (int i = Dataset.Offsets[n]; i < Dataset.Offsets[n + 1]; i++)
            gradient[Dataset.Features[i].First + offsetOutcome] += probability * Dataset.Features[i].Second * currentTokenWeight;

          //Subtract empirical counts
          if (sampOutcome == Dataset.Targets[n])
          {
            if (Order > 1)
              gradient[MarkovFeat + offsetOutcome] -= currentTokenWeight;
            for (int i = Dataset.Offsets[n]; i < Dataset.Offsets[n + 1]; i++)
              gradient[Dataset.Features[i].First + offsetOutcome] -= Dataset.Features[i].Second * currentTokenWeight;
          }
        }

        // After ShiftLeft, the newest target is written into the last slot, keeping the latest
        // Order - 1 targets.
        past.ShiftLeft();

        if (Order > 1)
          past[past.Length - 1] = Dataset.Targets[n];
      }
      return value;
    }

    #endregion
  }
}
