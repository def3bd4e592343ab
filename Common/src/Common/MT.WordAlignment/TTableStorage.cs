/*
 * Two interchangeable stores for a word translation table keyed by (source, target) id pairs. Each
 * keeps expected counts C per pair, lambda sums per target id and current probabilities, and Prob
 * returns 0 for an unknown pair. Clearing counts and lambdas is separate from clearing
 * probabilities, so probabilities survive while counts are rebuilt.
 */
using System;
using System.Collections.Generic;

using Common.Collections;
using Common.Numeric;
using Common.Text;
using Common.Utils;

using Float = System.Single;

namespace Common.MT.WordAlignment
{
	/// <summary>
	/// Keeps a separate dictionary for each quantity. ClearLambdaC removes entries, so Keys lists
	/// only the pairs counted since it last ran.
	/// </summary>
	class SimpleModelOneStorage : ITTableStorage, IWordTranslationModel
	{
		public Dictionary<Pair<int, int>, Float> m_dictProb = new Dictionary<Pair<int,int>,Float>();
		public Dictionary<Pair<int, int>, Float> m_dictC = new Dictionary<Pair<int,int>,Float>();
		public Dictionary<int, Float> m_dictLambda = new Dictionary<int,Float>();

		public void ClearLambdaC()
		{
			m_dictLambda.Clear();
			m_dictC.Clear();
		}

		public void AddToC(int iSource, int iTarget, Float dVal)
		{
			Pair<int, int> p = new Pair<int, int>(iSource, iTarget);
			float f = 0;
			m_dictC.TryGetValue(p, out f);
			m_dictC[p] = f + dVal;
		}

		/// <summary>
		/// Uses an indexer lookup, so GetC and GetLambda throw KeyNotFoundException for a key never
		/// added, unlike Prob.
		/// </summary>
		public Float GetC(int iSource, int iTarget)
		{
			Pair<int, int> p = new Pair<int, int>(iSource, iTarget);
			return m_dictC[p];
		}

		public void AddToLambda(int iTarget, Float dVal)
		{
			float f = 0;
			m_dictLambda.TryGetValue(iTarget, out f);
			m_dictLambda[iTarget] = f + dVal;
		}

		public Float GetLambda(int iTarget)
		{
			return m_dictLambda[iTarget];
		}

		public IEnumerable<Pair<int, int>> Keys()
		{
			return m_dictC.Keys;
		}

		public void ClearProbs()
		{
			m_dictProb.Clear();
		}

		public void SetProb(Pair<int, int> p, Float dVal)
		{
			m_dictProb[p] = dVal;
		}

		public Float Prob(int iSource, int iTarget)
		{
			Pair<int, int> pSrcTgt = new Pair<int, int>(iSource, iTarget);
			float fReturn;
			if (m_dictProb.TryGetValue(pSrcTgt, out fReturn))
			{
				return fReturn;
			}
			return 0;
		}
	}

	/// <summary>
	/// Stores a pair's count (First) and probability (Second) in one entry of a preallocated
	/// add-only hash. Clearing rewrites each entry with one field zeroed instead of removing keys,
	/// so Keys also returns pairs whose count is zero.
	/// </summary>
	class SmallerModelOneStorage : ITTableStorage, IWordTranslationModel
	{
		public AddOnlyHash<Pair<int, int>, Pair<float, float>> m_dictCProb = new AddOnlyHash<Pair<int, int>, Pair<float, float>>(60678109);
		public AddOnlyHash<int, float> m_dictLambda = new AddOnlyHash<int, float>(1048583);

		public void ClearLambdaC()
		{
			m_dictLambda.Clear();
			foreach (Pair<int, int> p in m_dictCProb.Keys)
			{
				m_dictCProb[p] = new Pair<float, float>(0f, m_dictCProb[p].Second);
			}
		}

		public void AddToC(int iSource, int iTarget, Float dVal)
		{
			Pair<int, int> p = new Pair<int, int>(iSource, iTarget);
			Pair<float, float> pOld = new Pair<float, float>(0f, 0f);
			m_dictCProb.TryGetValue(p, out pOld);
			m_dictCProb[p] = new Pair<float, float>(pOld.First + dVal, pOld.Second);
		}

		public Float GetC(int iSource, int iTarget)
		{
			Pair<int, int> p = new Pair<int, int>(iSource, iTarget);
			return m_dictCProb[p].First;
		}

		public void AddToLambda(int iTarget, Float dVal)
		{
			float f = 0;
			m_dictLambda.TryGetValue(iTarget, out f);
			m_dictLambda[iTarget] = f + dVal;
		}

		public Float GetLambda(int iTarget)
		{
			return m_dictLambda[iTarget];
		}

		public IEnumerable<Pair<int, int>> Keys()
		{
			return m_dictCProb.Keys;
		}

		public void ClearProbs()
		{
			foreach (Pair<int, int> p in m_dictCProb.Keys)
			{
				m_dictCProb[p] = new Pair<float, float>(m_dictCProb[p].First, 0f);
			}
		}

		public void SetProb(Pair<int, int> p, Float dVal)
		{
			Pair<float, float> pOld = new Pair<float,float>(0f, 0f);
			m_dictCProb.TryGetValue(p, out pOld);
			m_dictCProb[p] = new Pair<float, float>(pOld.First, dVal);
		}

		public Float Prob(int iSource, int iTarget)
		{
			Pair<int, int> pSrcTgt = new Pair<int, int>(iSource, iTarget);
			Pair<float, float> fReturn;
			if (m_dictCProb.TryGetValue(pSrcTgt, out fReturn))
			{
				return fReturn.Second;
			}
			return 0;
		}
	}

}
