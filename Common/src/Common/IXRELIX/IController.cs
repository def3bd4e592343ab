namespace Common.IXRELIX
{
    /// <summary>
    /// The controller of a distributed job, driven by ControllerDriver: it hands out work units and
    /// collects their results.
    /// </summary>
    public interface IController
    {
        void Initialize();

        /// <summary>
        /// The next work unit for the leaf asking with ulID, if there is one; fFinished tells that
        /// no work is left after it.
        /// </summary>
        bool GetNextWorkUnit(ulong ulID, out bool fFinished, out byte[] rgbWorkUnit);

        void ProcessResult(ulong ulID, byte[] rgbResult);

        void Shutdown();
    }

    /// <summary>
    /// A worker of a distributed job, driven by LeafDriver: it turns work units into results.
    /// </summary>
    public interface ILeaf
    {
        void Initialize();

        byte[] ProcessWorkUnit(ulong ulID, byte[] rgbWorkUnit);

        void Shutdown();
    }
}
