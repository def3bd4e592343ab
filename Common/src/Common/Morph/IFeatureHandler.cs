using System.Collections.Generic;
using Common.Collections;
using Common.Text;

namespace Common.Morph
{
    /// <summary>
    /// Scores the operations of a monotone derivation for the decoders (MonoDecoder, MonoForBack).
    /// </summary>
    public interface IFeatureHandler
    {
        /// <summary>The weighted sum of the features of the operation.</summary>
        double Score(TransOp tOp);

        /// <summary>The (feature id, value) pairs of the operation.</summary>
        IEnumerable<Pair<int, double>> GetFeatures(TransOp tOp);

        /// <summary>Walks the target lexicon from node iIndex over the symbols of phr; -1 when there is none.</summary>
        int Walk(int iIndex, Phrase phr);

        /// <summary>Called before a source sequence is decoded.</summary>
        void PrepForSentence(IList<int> liSource);

        /// <summary>Called after a source sequence is decoded.</summary>
        void Clear();

        /// <summary>Writes the model to the file.</summary>
        void Save(string sFile);

        /// <summary>
        /// The symbol ids that open and close a target sequence; feature handlers use them to mark
        /// sequence boundaries.
        /// </summary>
        int BeginOfSentence { get; }
        int EndOfSentence { get; }

        /// <summary>The length of the target context the features look at.</summary>
        int TgtGramSize { get; }

        /// <summary>The vocab of the source and target symbols.</summary>
        IVocab SymbolVoc { get; }
    }
}
