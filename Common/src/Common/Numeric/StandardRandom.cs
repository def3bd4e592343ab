using System;

namespace Common.Numeric
{
	/// <summary>
	/// This generates the numbers using the System.Random class.  There's an "int iSeed" argument at
	/// constructor time indicating the intial seed of the generator.  Given the same seed, identical
	/// numbers will always be produced.
	/// </summary>
	public class StandardRandom : IRandom
	{
		private Random r;

		public StandardRandom()
		{
			InitializeGenerator(Environment.TickCount);
		}

		public StandardRandom(int iSeed)
		{
			InitializeGenerator(iSeed);
		}

		public void InitializeGenerator(int iSeed)
		{
			r = new Random(iSeed);
		}

		public UInt32 NextRandom()
		{
			// Random.Next never yields negative values, so two 16-bit draws (0..65535) are joined
			// to reach every UInt32; halves 1 and 2 give 65538.
			UInt32 tmp1 = (UInt32)r.Next(1 << 16);
			UInt32 tmp2 = (UInt32)r.Next(1 << 16);
			return (tmp1 << 16) + tmp2;
		}
	}
}
