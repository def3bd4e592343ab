namespace Common.Numeric
{
    /// <summary>
    /// A source of uniformly distributed 32-bit random numbers (see RandomUtils for distributions over it).
    /// </summary>
    public interface IRandom
    {
        /// <summary>
        /// RandomUtils divides by 4294967295, so 0 maps to 0.0 and uint.MaxValue to 1.0.
        /// </summary>
        uint NextRandom();
    }
}
