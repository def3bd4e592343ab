/*
 * Managed wrapper over a native translation library, called through P/Invoke into nlpenu.dll. The
 * constructor initializes the library for an instance id. TranslationInit then creates a context
 * for a source and target language pair, and Translate runs text through that context. Strings
 * come back as BSTRs, which HandleBSTR copies into managed strings and frees.
 */
using System;
using System.Runtime.InteropServices;

namespace Common
{
    public class NlpwinWrap
    {
        [DllImport("nlpenu.dll", CharSet=CharSet.Unicode, EntryPoint="NLPTranslationInit2")] 
        extern static private int NLPTranslationInit2 ( out int ctxt, int timeout, String srclang, String tgtlang, String cmnfile, IntPtr ppszDataPaths, IntPtr rgpModelPools, out IntPtr pbstrOutput );

        [DllImport("nlpenu.dll", CharSet=CharSet.Unicode, EntryPoint="NLPTranslate2")]
        extern static private int NLPTranslate2 ( int ctxt, String src, out IntPtr pbstrOutput, out IntPtr pbstrLog );

        [DllImport("nlpenu.dll", CharSet=CharSet.Unicode, EntryPoint="NLPInit2")]
        extern static private int NLPInit2 ( int instID ); // instID must be greater than 0 (used for SR)

        [DllImport("nlpenu.dll", CharSet=CharSet.Unicode, EntryPoint="NLPTerminate")]
        extern static private void NLPTerminate ();

        /// <summary>
        /// Copies the BSTR and then frees it, so each native output is released here. A zero
        /// pointer gives null.
        /// </summary>
        static private String HandleBSTR ( IntPtr pbstr )
        {
            String sResult = null;

            if ( pbstr != IntPtr.Zero )
            {
                sResult = Marshal.PtrToStringBSTR(pbstr);
                Marshal.FreeBSTR(pbstr);
            }

            return sResult;
        }

        private int m_Timeout = 60000; // 1 min for timeout?

        public NlpwinWrap ( int nInst )
        {
            if ( NLPInit2(nInst) == 0 ) // returns 1 if the initialization is successful, 0 otherwise
                throw new Exception("NLPInit2() failed");
        }

        public int TranslationInit ( String srclang, String tgtlang, String cmnfile )
        {
            IntPtr pbstrOutput = new IntPtr(0);
            int ctxt;

            // Zero pointers are passed for the data paths and model pools. The output BSTR is
            // converted and freed before the status check, so it is released on failure too, and
            // its text goes into the exception message.
            int retVal = NLPTranslationInit2(out ctxt, m_Timeout, srclang, tgtlang, cmnfile, new IntPtr(0), new IntPtr(0), out pbstrOutput);
            String sOut = HandleBSTR(pbstrOutput);

            if ( retVal != 0 ) // returns zero if initialization succeeded
                throw new Exception(String.Format("NLPTranslationInit2({0}, {1}, {2}) failed. Returned {3}", srclang, tgtlang, cmnfile, sOut));

            return ctxt;
        }

        public int Translate ( int ctxt, String src, out String tgt, out String log )
        {
            IntPtr pbstrTargetString = new IntPtr(0);
            IntPtr pbstrLog = new IntPtr(0);

            // The native status is returned to the caller unchanged rather than raised as an
            // exception. Both output strings are freed even when the status is nonzero.
            int retVal = NLPTranslate2(ctxt, src, out pbstrTargetString, out pbstrLog);

            tgt = HandleBSTR(pbstrTargetString);
            log = HandleBSTR(pbstrLog);

            return retVal;
        }
    }
}
