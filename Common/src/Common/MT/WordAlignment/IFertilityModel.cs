using Common.IO;
using Common.Text;

namespace Common.MT.WordAlignment
{
    /// <summary>
    /// The probability of the number of words a word is aligned to, learnt from fractional counts.
    /// </summary>
    public interface IFertilityModel
    {
        /// <summary>P(iFertility | iWord).</summary>
        double FertilityProb(int iWord, int iFertility);

        /// <summary>
        /// Counts add up across calls until RecomputeProbs turns them into probabilities and clears
        /// them.
        /// </summary>
        void AddToFractionalCount(int iWord, int iFertility, double fracCount);

        /// <summary>Turns the counts gathered into the probabilities and clears them.</summary>
        void RecomputeProbs();

        /// <summary>
        /// Binary counterpart of the text written by WriteModel.
        /// </summary>
        void SaveBinary(SerializationBuffer sb);

        /// <summary>Writes each word of v with its fertility probabilities.</summary>
        void WriteModel(IVocab v, string sOutfile);
    }
}
