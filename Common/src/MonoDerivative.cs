/*
 * Computes a conditional log-likelihood objective and its gradient over a list of training
 * derivations for a gradient-based minimizer, with an optional L2 penalty. Each evaluation first
 * loads the input point into the shared FeatureHandler as weights, so that both its Score and
 * MonoForBack's FeatureExpectations use the current point. Per derivation, the gold score minus
 * the value returned by FeatureExpectations is subtracted from the objective. Exponentiated
 * expectations minus gold features are added to the gradient. The training set is either passed
 * in, or read from an alignment file with a translation table built and pruned from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.PerceptronUtil;
using Common.Text;
using Common.Collections;
using Common.BRARATIA.Numeric;
using Common.Utils;

//Implements Differentiable Function interface for gradient based methods,
//represents the data log likelihood
//or regularized log-likelihood

namespace Common.Morph
{
	public class MonoDerivative : Optimization.IDifferentiableFunction
	{
		FeatureHandler m_featureHandler;
		ITranslationTable m_ttable;
		List<Derivation> m_ldTrain;
		MonoForBack m_forback;
		/// <summary>
		/// Never assigned by the file-based constructor, so that path keeps the default false and
		/// runs unregularized.
		/// </summary>
		bool m_bL2Norm;
		
		//for bow approximation
		IVocab m_voc;

		public MonoDerivative(string sTrain, int iMaxPhrase, int iBeam, FeatureHandler fh)
		{
			m_featureHandler = fh;

			m_voc = fh.SymbolVoc;
			// Besides returning the derivations, this call assigns m_ttable, so it must run before
			// MonoForBack is built from m_ttable below.
			m_ldTrain = BuildTrainingSetAndTTable(sTrain, iMaxPhrase, fh);

			m_forback = new MonoForBack(iMaxPhrase, m_ttable, fh, iBeam, m_voc);
		}

		public MonoDerivative(IList<Derivation> ldTrain, ITranslationTable ttable, int iMaxPhrase, int iBeam, FeatureHandler fh, bool bL2Norm)
		{
			m_featureHandler = fh;

			// The caller's list is copied, so later changes to it don't affect training.
			m_ldTrain = new List<Derivation>(ldTrain);
			m_ttable = ttable;
			m_voc = fh.SymbolVoc;
			m_bL2Norm = bL2Norm;
			m_forback = new MonoForBack(iMaxPhrase, m_ttable, fh, iBeam, m_voc);

		}

		public int CalcFeatCount()
		{
			int iTotal = 0;
			IVocab vocFeature = m_featureHandler.FeatVoc;

			using (Timer t = new Timer("Calculating feature count"))
			{
				iTotal = 0;

				vocFeature.Unlock();

				
				double dEmptyModelLogProb = 0;
				foreach (Derivation dTrain in m_ldTrain)
				{
					double dScore = m_featureHandler.Score(dTrain);
					double dZ = m_forback.FeatureExpectations(dTrain.SourceSent()).First;
					// Accumulates score minus the FeatureExpectations value per derivation under
					// the current weights, and is printed negated below.
					dEmptyModelLogProb += dScore - dZ;

					if (++iTotal % 1000 == 0)
						Console.Write("{0}k ", iTotal / 1000);
				}
				Console.WriteLine("Empty model has prob {0}", -1 * dEmptyModelLogProb);
			}
			// The count is read only after the scoring pass over all derivations.
			return m_featureHandler.Count;
		}

		#region My methods
		/// <summary>
		/// Used for SharpFunction Minimizer
		/// </summary>
		public double ValueAt(double[] input, double[] gradient)
		{
			Vector vInput = new Vector(input);
			WritableVector wvGradient = new WritableVector(input.Length);

			double dObjective = DifferentiableFunction(vInput, wvGradient);
			// Copies the computed gradient back into the caller's array, index by index.
			wvGradient.ForEach(delegate(int i, double val) { gradient[i] = val; });

			return dObjective;
		}

		public double DifferentiableFunction( Vector input, WritableVector gradient )
		{
			double dObjective;
			if (!m_bL2Norm)
			{
				//initialize gradient and objective
				gradient.CopyFrom(new Vector(input.Length));
				dObjective = 0.0;
			}
			else
			{
				// The gradient of 0.5·w·w is w itself; for input [1,2] the gradient starts as
				// [1,2] and the objective as 2.5.
				gradient.CopyFrom(input);
				dObjective = 0.5 * Vector.DotProduct(input, input);
			}

			
			//set weights equal to input vector
			m_featureHandler.ClearWeights();
			// Weights are cleared first so the handler holds exactly the input vector and nothing
			// from an earlier call.
			input.ForEach(delegate(int i, double v) { m_featureHandler.UpdateWeight(i, v); });

			#region forward-backward
			int iCount = 1;
			foreach (Derivation dTrain in m_ldTrain)
			{
				FeatureVector fvTrainFeats = m_featureHandler.GetFeatures(dTrain);
				Pair<double, FeatureVector> p = m_forback.FeatureExpectations(dTrain.SourceSent());
				FeatureVector fvExpectations = p.Second;
				dObjective -= (m_featureHandler.Score(dTrain) - p.First);

				// Expectations are exponentiated before the gold features are subtracted, so each
				// entry becomes expected minus observed.
				fvExpectations.Exponentiate();
				fvExpectations.Subtract(fvTrainFeats);

				// Entries with index -1 are skipped, so unfilled trailing slots keep index 0 and
				// value 0 and add nothing to the gradient.
				int[] ints = new int [fvExpectations.Count];
				double[] doubles = new double[fvExpectations.Count];
				int js = 0;
				foreach (Pair<int, double> pIntDouble in fvExpectations.FeatVals())
				{
					if (pIntDouble.First == -1)
						continue;
					else
					{
						ints[js] = pIntDouble.First;
						doubles[js] = pIntDouble.Second;
						++js;
					}
				}
				Vector v = new Vector(input.Length, ints, doubles);

				gradient.Add(v);

				if (iCount++ % 1000 == 0)
					Console.Write("{0}k ", iCount / 1000);
			}
			
			#endregion

			Console.WriteLine();
			return dObjective;
		}
		#endregion

		#region Privates


		/// <summary>
		/// Loads a sentence pair or alignment file from sTrainFile and returns a list of all derivations along with a translation table that knows all output operations
		/// The corpus is the minimum requirement. The file can save additional alignments, though!
		/// </summary>
		private List<Derivation> BuildTrainingSetAndTTable(string sTrainFile, int iMaxPhraseLen, IFeatureHandler fh)
		{
			List<Derivation> ldResult = new List<Derivation>();

			IVocab v = m_voc;

			foreach (string s in Common.IO.FileEnum.GetLines(sTrainFile))
			{
				// Only lines containing "==>" and both brackets are read as alignments; every
				// other line is ignored, and the text is lowercased first.
				if (s.Contains("==>") && s.Contains("[") && s.Contains("]"))
				{
					//it is one alignment between two aligned string pairs
					Derivation dNew = new Derivation();
					dNew.ReadFromAlign(s.ToLower(), fh);

					// Derivations whose longest source phrase exceeds the limit are dropped before
					// any table is built.
					if (dNew.LongestSrcPhrase() <= iMaxPhraseLen)
					{
						ldResult.Add(dNew);
					}
				}
			}


			//prune if desired:
			int iThreshold = 2;
			TranslationTable tTable;
			m_ttable = tTable = new TranslationTable(v);

			Dictionary<Collections.Pair<Phrase, Phrase>, int> dPhrasePairFreq = tTable.LoadFromDerivations(ldResult);
			int iOps = dPhrasePairFreq.Count;
			int iDerivations = ldResult.Count;
			// Pruning uses the phrase-pair counts with threshold 2.
			ldResult = TranslationTable.PruneDerivationList(dPhrasePairFreq, ldResult, iThreshold);
			
			//redo TranslationTable
			m_ttable = tTable = new TranslationTable(v);
			dPhrasePairFreq = tTable.LoadFromDerivations(ldResult);
			Logger.WriteLine("Pruning with Lt={0} results in {1} lost ops and {2} lost derivations",
				iThreshold, iOps - dPhrasePairFreq.Count, iDerivations - ldResult.Count);

			return ldResult;
		}
		
		#endregion

	}
}
