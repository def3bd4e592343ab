/*
 * Produces a repeatable stream of 32-bit numbers: the constructor expands the seed into 624 state
 * words, and NextRandom hands them out one by one, regenerating all of them together once they are
 * used up and scrambling each word on its way out.
 */
namespace Common.Numeric
{
    /// <summary>
    /// The MT19937 Mersenne Twister generator: the same seed gives the same numbers.
    /// </summary>
    public class MersenneTwister : IRandom
    {
        private const int N = 624, M = 397;
        private readonly uint[] m_mt = new uint[N];
        private int m_i;

        public MersenneTwister(uint seed)
        {
            m_mt[0] = seed;
            // The loop leaves m_i equal to N, so the first NextRandom call regenerates the state
            // before reading any of it.
            for (m_i = 1; m_i < N; m_i++)
                m_mt[m_i] = 1812433253U * (m_mt[m_i - 1] ^ (m_mt[m_i - 1] >> 30)) + (uint)m_i;
        }

        public uint NextRandom()
        {
            if (m_i >= N)
            {
                for (int k = 0; k < N; k++)
                {
                    uint y = (m_mt[k] & 0x80000000U) | (m_mt[(k + 1) % N] & 0x7fffffffU);
                    m_mt[k] = m_mt[(k + M) % N] ^ (y >> 1) ^ ((y & 1U) != 0 ? 0x9908b0dfU : 0U);
                }
                m_i = 0;
            }
            uint x = m_mt[m_i++];
            x ^= x >> 11;
            x ^= (x << 7) & 0x9d2c5680U;
            x ^= (x << 15) & 0xefc60000U;
            return x ^ (x >> 18);
        }
    }
}
