using System;

namespace Common.Utils
{
  //generic class to handle finding the argmax of some numeric type T, with partial support for "secondary" ("tie-break") keys.
  //set RandomTieBreak to break ties randomly and Tolerance to give a tolerance.
  public class Maxer<T>
  {
    #region Properties
    public bool RandomTieBreak
    {
      get; set;
    }
    public Numeric.IRandom RandomGenerator
    {
      internal get; set;
    }
    public double Tolerance
    {
      get; set;
    }
    public double Max
    {
      get; internal set;
    }
    public T ArgMax
    {
      get; internal set;
    }
    #endregion

    public Maxer()
    {
      RandomGenerator = new Numeric.StandardRandom(); // => Real RNG by default
      RandomTieBreak = false;
      Tolerance = 0;
      // Because Max starts at negative infinity, the first finite score always becomes Max.
      Max = double.NegativeInfinity;
      ArgMax = default(T);
    }

    public void Update(T item, double score)
    {
      // With Max 10 and Tolerance 0.5, a score of 10.6 replaces it, while 10.4 replaces it only on
      // a coin flip with RandomTieBreak set. A tie win moves Max to the new score.
      bool fIsNewMax = score > (Max + Tolerance) ||
        (Math.Abs(score - Max) <= Tolerance && RandomTieBreak && Numeric.RandomUtils.NextBinomial(RandomGenerator, .5));
      if (fIsNewMax)
      {
        Max = score;
        ArgMax = item;
      }
    }
  }
}
