/*
 * Splits a paragraph into sentences by calling a native FindSentences export. The library is
 * picked per instance by a language code and by pointer size. The constructor must run first,
 * since it binds the delegate that every search calls through. FindSentenceBoundaries calls the
 * native function repeatedly, asking for one sentence at a time. After each call it moves the
 * input start offset past the characters the library consumed, and it collects a start and length
 * for each sentence reported. FindSentences turns those bounds into substrings of the paragraph.
 */
namespace Common.Text
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Wrapper around the native sentence separator library, which determines
    /// sentence boundaries within a paragraph.
    /// </summary>
    public class SentenceSeparator
    {
        /// <summary>
        /// Native success code; any other return value from a search call becomes a
        /// SentenceSeparatorException.
        /// </summary>
        private const int SB_OK = 0;
        /// <summary>
        /// Assigned once in the constructor to one of the four imports, so searches never depend on
        /// the language or bitness again.
        /// </summary>
        private FindSentencesDelegate findSents;

        /// <summary>
        /// Has the same parameter list as the four imports, so any one of them can be wrapped in
        /// this delegate.
        /// </summary>
        private delegate int FindSentencesDelegate(
                  bool refind,
                  ref SentenceInputBuffer sib,
                  int max, 
                  ref SentenceReturnBuffer srb,
                  out int numSents,
                  out bool hitEof);

        // Structures used in the interop signature; their layout must match
        // the native library's definitions.
        private struct SentenceInputBuffer
        {
            /// <summary>
            /// cchBuff is the paragraph length and cchStart is the offset where the next search
            /// begins; rgchBuff is marshalled as a null-terminated UTF-16 pointer.
            /// </summary>
            public int cchBuff;
            public int cchStart;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string rgchBuff;
        }

        /// <summary>
        /// Filled by each native call. iStart and cchSent locate the sentence found, and cchProc
        /// counts the characters consumed from iStart. The remaining counts are not read by this
        /// class.
        /// </summary>
        private struct SentenceReturnBuffer
        {
            public int iStart;
            public int cchSent;
            public int cchProc;
            public int cNonSpaceChars;
            public int cWords;
            public int cWordChars;
            public int cSemicolonFlesch;
            public bool fIsSentence;
            public int ctcActualLengthSpacesBetweenSentences;
        }

        /// <summary>
        /// SuppressUnmanagedCodeSecurity skips the runtime's per-call stack walk for the
        /// unmanaged-code permission demand.
        /// </summary>
        [DllImport("sentsepenu.dll", EntryPoint = "FindSentences")]
        [SuppressUnmanagedCodeSecurity]
        private static extern int FindSentencesEnu64(
                                        bool fRefind,
                                        ref SentenceInputBuffer pSentenceInputBuffer,
                                        int maxSentencesToFind,
                                        ref SentenceReturnBuffer srb,
                                        out int pNumSentencesFound,
                                        out bool pfHitEndOfParagraph);

        [DllImport("sentsepesn.dll", EntryPoint = "FindSentences")]
        [SuppressUnmanagedCodeSecurity]
        private static extern int FindSentencesEsn64(
                                        bool fRefind,
                                        ref SentenceInputBuffer pSentenceInputBuffer,
                                        int maxSentencesToFind,
                                        ref SentenceReturnBuffer srb,
                                        out int pNumSentencesFound,
                                        out bool pfHitEndOfParagraph);

        [DllImport("sentsepenu.dll", EntryPoint = "FindSentences")]
        [SuppressUnmanagedCodeSecurity]
        private static extern int FindSentencesEnu32(
                                        bool fRefind,
                                        ref SentenceInputBuffer pSentenceInputBuffer,
                                        int maxSentencesToFind,
                                        ref SentenceReturnBuffer srb,
                                        out int pNumSentencesFound,
                                        out bool pfHitEndOfParagraph);

        [DllImport("sentsepesn.dll", EntryPoint = "FindSentences")]
        [SuppressUnmanagedCodeSecurity]
        private static extern int FindSentencesEsn32(
                                        bool fRefind,
                                        ref SentenceInputBuffer pSentenceInputBuffer,
                                        int maxSentencesToFind,
                                        ref SentenceReturnBuffer srb,
                                        out int pNumSentencesFound,
                                        out bool pfHitEndOfParagraph);

        #region public members
        /// <summary>
        /// Instantiate sentence separator
        /// </summary>
        public SentenceSeparator(string languageTla)
        {
            var is64BitOS = true;

            // IntPtr.Size reports the pointer size of the running process: 4 bytes selects the
            // 32-bit imports, and 8 bytes selects the 64-bit ones.
            switch (IntPtr.Size)
            {
                case 4:
                    is64BitOS = false;
                    break;

                case 8:
                    is64BitOS = true;
                    break;

                default:
                    throw new Exception("Can't determine whether your system is 32 bit or 64 bit!");
            }

            // The code is trimmed and lowercased, so " ESN " matches "esn". Any code other than
            // enu or esn falls back to the enu imports, and a null code throws at Trim.
            switch(languageTla.Trim().ToLower())
            {
                case "enu":
                    this.findSents = is64BitOS ?
								  new FindSentencesDelegate(FindSentencesEnu64) :
								  new FindSentencesDelegate(FindSentencesEnu32);
                    break;
                case "esn":
                    this.findSents = is64BitOS ?
                                  new FindSentencesDelegate(FindSentencesEsn64) :
                                  new FindSentencesDelegate(FindSentencesEsn32);
                    break;
                default:
                    this.findSents = is64BitOS ?
								  new FindSentencesDelegate(FindSentencesEnu64) :
								  new FindSentencesDelegate(FindSentencesEnu32);
                    break;
            }
        }

        /// <summary>
        /// This is an iterator, so the native search runs only when enumeration starts, and a
        /// SentenceSeparatorException surfaces then rather than at the call.
        /// </summary>
        public IEnumerable<string> FindSentences(string paragraph)
        {
            var sentBoundaries = FindSentenceBoundaries(paragraph);
            foreach (var sentenceBoundary in sentBoundaries)
            {
                // Native offsets are used directly as UTF-16 character indices. Segments whose
                // IsSentence is false are yielded as well.
                yield return paragraph.Substring(sentenceBoundary.StartingPosition, sentenceBoundary.SentenceLength);
            }
        }

        /// <summary>
        /// Returns bounds in the order the native library reports them. The list is empty when the
        /// first call consumes nothing.
        /// </summary>
        public List<SentenceBounds> FindSentenceBoundaries(string paragraph)
        {
            var sentSpots = new List<SentenceBounds>();

            var sib = new SentenceInputBuffer()
            {
                cchBuff = paragraph.Length, 
                cchStart = 0, 
                rgchBuff = paragraph
            };

            var srb = new SentenceReturnBuffer();

            int numSents;
            bool hitEof;
            int ret;

            while (true)
            {
                // fRefind is false and the maximum is 1, so each call reports at most one
                // sentence.
                ret = this.findSents(
                                  false,
                                  ref sib,
                                  1,
                                  ref srb,
                                  out numSents,
                                  out hitEof);

                if (ret != SB_OK)
                {
                    throw new SentenceSeparatorException(ret);
                }

                // A call that consumes no characters ends the loop; hitEof is never consulted.
                if (srb.cchProc == 0)
                {
                    break;
                }

                // A call can consume characters without reporting a sentence. Nothing is recorded
                // for it, but the offset still advances.
                if (numSents > 0)
                {
                    sentSpots.Add(new SentenceBounds()
                    {
                        IsSentence = srb.fIsSentence,
                        StartingPosition = srb.iStart, 
                        SentenceLength = srb.cchSent
                    });
                }

                // Progress depends on iStart plus cchProc. For example, iStart 0 with cchProc 12
                // starts the next search at 12, and then iStart 12 with cchProc 8 moves it to 20.
                sib.cchStart = srb.iStart + srb.cchProc;
            }

            return sentSpots;
        }

        /// <summary>
        /// One native result, with the start index and length in characters of the paragraph
        /// string.
        /// </summary>
        public class SentenceBounds
        {
            /// <summary>
            /// Copied from fIsSentence; FindSentences ignores it.
            /// </summary>
            public bool IsSentence;

            public int StartingPosition;

            public int SentenceLength;
        }

        /// <summary>
        /// The message embeds the raw native return value, which is otherwise not kept on the
        /// exception.
        /// </summary>
        public class SentenceSeparatorException : Exception
        {
            public SentenceSeparatorException(int returnval)
                : base(string.Format("Sentence separator failed with return value {0}", returnval))
            {
            }
        }
        #endregion public members
    }
}
