/*
 * Probability semiring over float weights: Add sums values, Mul multiplies them, Zero is 0 and One
 * is 1, so Mul(0.5, 0.4) gives 0.2.
 */
namespace Common.FiniteStateAutomata
{
    public class ProbSemiring : ISemiring
    {
        public Weight Zero
        {
            get { return new Weight(0.0f); }
        }

        public Weight One
        {
            get { return new Weight(1.0f); }
        }

        public Weight Add(Weight w1, Weight w2)
        {
            return new Weight(w1.Value + w2.Value);
        }

        public Weight Mul(Weight w1, Weight w2)
        {
            return new Weight(w1.Value * w2.Value);
        }
    }
}
