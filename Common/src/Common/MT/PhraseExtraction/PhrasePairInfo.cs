//                                                                              
// PhrasePairInfo.cs
//

using System;
using Common.IO;
using Common.Text;

namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// Accumulates the total count of one source/target phrase pair and remembers the alignment
    /// string that arrived with the largest single count. Input strings use the ' ||| ' separator
    /// from OnePhrasePair, with source, target and alignment in the first three columns.
    /// </summary>
    public class PhrasePairInfo
    {
        #region definitions
        /// <summary>
        /// Split argument for ' ||| ' columns, also used by OnePhrasePair's line parser.
        /// </summary>
        public static string[] s_Delimiter = new string[] { OnePhrasePair.Div };
        #endregion

        #region Constructors
        public PhrasePairInfo()
        {
        }
        /// <param name="s">the input string is in the form of sSource|||sTarget|||sAlignment</param>
        public PhrasePairInfo(string s, int iCount)
        {
            // The split keeps empty columns, so indexing throws unless the string has at least
            // three columns. Words are split on single spaces, so a doubled space yields an empty
            // word.
            string[] stringArray0 = s.Split(s_Delimiter, StringSplitOptions.None);

            this.SourcePhrase = stringArray0[0];
            this.TargetPhrase = stringArray0[1];
            this.SourceWords = this.SourcePhrase.Split(new[] { ' ' });
            this.TargetWords = this.TargetPhrase.Split(new[] { ' ' });
            this.MostCommonAlignment = stringArray0[2];
            this.MostCommonAlignmentCount = iCount;
            this.Count = iCount;
        }
        #endregion

        #region update
        /// <summary>
        /// Update the information about the phrasal pair
        /// </summary>
        /// <param name="s">string to split</param>
        /// <param name="iCount">count of phrase pair</param>
        public bool UpdateThisPhrase(string s, int iCount)
        {
            // Adds the count only when source and target match this pair exactly, and otherwise
            // returns false without changing anything. The alignment is replaced only when this
            // call's count is strictly larger than the best single count so far, so on a tie the
            // earlier alignment stays.
            string[] stringArray0 = s.Split(s_Delimiter, StringSplitOptions.None);

            if ((this.SourcePhrase == stringArray0[0]) && (this.TargetPhrase == stringArray0[1]))
            {
                this.Count += iCount;
                if (iCount > this.MostCommonAlignmentCount)
                {
                    this.MostCommonAlignmentCount = iCount;
                    this.MostCommonAlignment = stringArray0[2];
                }
                return true;
            }
            else
                return false;
        }
        #endregion
        #region fields
        public string[] SourceWords;
        public string[] TargetWords;
        public string SourcePhrase;
        public string TargetPhrase;
        public string MostCommonAlignment;
        public int MostCommonAlignmentCount;
        public int Count;
        #endregion
    }
}
