using System;
using System.Linq;

using Common.Collections;
using Common.Text;
using Common.Numeric;
using Common.Optimization;

namespace Common.MachineLearning.ConditionalMarkovModel
{
  class Helpers
  {
    /// <summary>
    /// Parses a feature string.
    /// </summary>
    /// <param name="p">Input string.</param>
    /// <param name="v">Feature string vocabulary.</param>
    /// <param name="fLookup">If set, perform lookups instead of encodes.</param>
    /// <returns>A pair (feature id, feature value).</returns>
    public static Pair<int, double> ParseFeature(string p, Vocab v, bool fLookup)
    {
      // "name=value" yields the parsed value and a bare "name" yields 1.0. Double.Parse uses the
      // current culture.
      int d = p.IndexOf('=');
      if (d == -1)
        return new Pair<int, double>(Lookup(v, p, fLookup), 1.0);
      else
        return new Pair<int, double>(Lookup(v, p.Substring(0, d), fLookup), Double.Parse(p.Substring(d + 1)));
    }

    private static int Lookup(Vocab v, string p, bool fLookup)
    {
      if (fLookup)
        return v.Lookup(p);
      else
        return v.Encode(p);
    }

    /// <summary>
    /// Computes the Markov feature index given the past history.
    /// </summary>
    /// <param name="Past">Most recent first.</param>
    public static int ComputeMarkovFeat(int[] Past, int outcomes, int features)
    {
      // Mixed radix with base outcomes+1, where the digit value outcomes means "before sequence
      // start". Example: outcomes=3, Past=[2,1], features=10 gives 2+1*4+10=16.
      int sum = 0;
      int currentMult = 1;
      
      for (int i = 0; i < Past.Length; i++)
      {
        sum += currentMult * Past[i];
        currentMult *= (outcomes + 1);
      }

      return sum + features;
    }
  }
}
