/*
 * Keeps the best-scoring item offered so far. Compare installs the first challenger
 * unconditionally, then replaces the champion only when IsBetter returns a positive value.
 * ChangeCount counts each replacement. Instances come only from GetInstance, because the
 * constructor is private.
 */
using System;

namespace Common.Optimization
{
	public class BestSoFar<TScore,TItem>
	{
		public TScore ChampsScore;
		public TItem Champ;
		public int ChangeCount;
		internal Comparison<TScore> IsBetter;

		private BestSoFar ()
		{
		}

		public static BestSoFar<TScore,TItem> GetInstance(Comparison<TScore> isBetter)
		{
			return new BestSoFar<TScore, TItem> {IsBetter = isBetter};
		}

		public virtual bool Compare(TScore scoreChallenger, TItem itemChallenger)
		{
			// ChangeCount 0 means no champion yet, so ChampsScore still holds its default and is
			// not compared against.
			if (ChangeCount == 0 || IsBetter(scoreChallenger, ChampsScore) > 0)
			{
				ChampsScore = scoreChallenger;
				Champ = itemChallenger;
				ChangeCount++;
				return true;
			}
			return false;
		}
	}
}
