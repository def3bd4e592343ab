using System.Collections.Generic;

namespace BelviNex
{
    /// <summary>
    /// Word alignment of one sentence pair: cell [t, s] is set when target word t is aligned to source word s.
    /// </summary>
    class AlignmentMatrix
    {
        public int tLength;
        public int sLength;
        private bool[,] links;

        /// <summary>
        /// The indexer and the column and row scans do not check bounds, so t must be below
        /// targetLength and s below sourceLength.
        /// </summary>
        public AlignmentMatrix(int targetLength, int sourceLength)
        {
            tLength = targetLength;
            sLength = sourceLength;
            links = new bool[targetLength, sourceLength];
        }

        public bool this[int t, int s]
        {
            get { return links[t, s]; }
            set { links[t, s] = value; }
        }

        public bool SourceWordUnaligned(int s)
        {
            for (int t = 0; t < tLength; t++)
                if (links[t, s]) return false;
            return true;
        }

        public bool TargetWordUnaligned(int t)
        {
            for (int s = 0; s < sLength; s++)
                if (links[t, s]) return false;
            return true;
        }

        public IEnumerable<int> TargetWordsAlignedTo(int s)
        {
            for (int t = 0; t < tLength; t++)
                if (links[t, s]) yield return t;
        }

        public IEnumerable<int> SourceWordsAlignedTo(int t)
        {
            for (int s = 0; s < sLength; s++)
                if (links[t, s]) yield return s;
        }

        /// <summary>
        /// Neither target word j nor source word i has a link yet (Och and Ney's refined combination).
        /// </summary>
        public bool NeitherJNorIHaveAlign(int j, int i)
        {
            return TargetWordUnaligned(j) && SourceWordUnaligned(i);
        }

        /// <summary>
        /// The cell [j, i] has a horizontal or a vertical neighbour that is a link.
        /// </summary>
        public bool AijHasNeighbor(int j, int i)
        {
            // IsLink checks bounds, so a cell on the matrix border simply has fewer neighbours and
            // does not throw.
            return IsLink(j - 1, i) || IsLink(j + 1, i) || IsLink(j, i - 1) || IsLink(j, i + 1);
        }

        /// <summary>
        /// With the link [j, i] added, some link would have both a horizontal and a vertical neighbour.
        /// </summary>
        public bool ExistAlignHavingHVNeighbors(int j, int i)
        {
            // The cell is set only for the test and restored afterwards, so the matrix is
            // unchanged on return. Only the new cell and its four neighbours are checked because
            // only they can gain a neighbour.
            bool old = links[j, i];
            links[j, i] = true;
            bool exist = HasHVNeighbors(j, i) || HasHVNeighbors(j - 1, i) || HasHVNeighbors(j + 1, i)
                || HasHVNeighbors(j, i - 1) || HasHVNeighbors(j, i + 1);
            links[j, i] = old;
            return exist;
        }

        private bool HasHVNeighbors(int j, int i)
        {
            // Example: links at [j, i], [j, i + 1] and [j + 1, i] give [j, i] both a horizontal
            // and a vertical neighbour.
            return IsLink(j, i) && (IsLink(j, i - 1) || IsLink(j, i + 1)) && (IsLink(j - 1, i) || IsLink(j + 1, i));
        }

        private bool IsLink(int j, int i)
        {
            // Indices outside the matrix count as no link.
            return j >= 0 && j < tLength && i >= 0 && i < sLength && links[j, i];
        }
    }
}
