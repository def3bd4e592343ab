namespace Common.IO
{
    /// <summary>
    /// Base of the I/O helpers that try an operation again when it fails.
    /// </summary>
    public abstract class RetryIoBase
    {
        /// <summary>
        /// Three tries in all, counting the first.
        /// </summary>
        public const int DefaultTryCount = 3;
        /// <summary>
        /// In milliseconds: one second between tries.
        /// </summary>
        public const int DefaultTryInterval = 1000;

        protected RetryIoBase(int tryCount, int tryInterval)
        {
            TryCount = tryCount;
            TryInterval = tryInterval;
        }

        /// <summary>How many times an operation is tried in all.</summary>
        public int TryCount { get; private set; }

        /// <summary>Milliseconds between tries.</summary>
        public int TryInterval { get; private set; }
    }
}
