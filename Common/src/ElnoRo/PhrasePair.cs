namespace ElnoRo
{
    /// <summary>
    /// A phrase pair of a sentence pair, as inclusive word spans: source [ssi, sei], target [tsi, tei].
    /// </summary>
    class PhrasePair
    {
        /// <summary>
        /// Indices are zero-based word positions and inclusive, so a one-word span has start equal
        /// to end.
        /// </summary>
        public int ssi;
        public int sei;
        public int tsi;
        public int tei;

        public PhrasePair(int _ssi, int _sei, int _tsi, int _tei)
        {
            ssi = _ssi;
            sei = _sei;
            tsi = _tsi;
            tei = _tei;
        }
    }
}
