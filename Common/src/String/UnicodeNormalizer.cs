/*
 * Wraps a native normalizer from ModelWrap.dll. The constructor creates a native handle for the
 * chosen normalization form, Normalize sends each string to that handle and copies back the
 * result, and the finalizer destroys the handle when the object is collected. A static FormC
 * instance backs the DoNormalize helpers, so callers need not build their own.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Common.Text {
    public class UnicodeNormalizer {
        #region private data
        NormalizationForm m_normalForm;
        private IntPtr Normalizer = IntPtr.Zero;
        #endregion

        #region properties
        public NormalizationForm NormalForm {
            get {
                return m_normalForm;
            }
        }
        #endregion

        #region DLLImports
        [DllImport(@"ModelWrap.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateUnicodeNormalizer(int form, uint lcid);
        [DllImport(@"ModelWrap.dll", CharSet = CharSet.Unicode)]
        private static extern void DestroyUnicodeNormalizer(IntPtr ptrNorm);

        [DllImport(@"ModelWrap.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr Normalize(IntPtr ptrNorm, string inStr, bool bFoldDigits);
        [DllImport(@"ModelWrap.dll", CharSet = CharSet.Unicode)]
        private static extern void FreeNormalizedString(IntPtr ptrStr);
        #endregion

        public UnicodeNormalizer(NormalizationForm normForm) {
            this.m_normalForm = normForm;

            // Each of the four supported forms maps to its own integer code for the native call.
            // Any other enum value throws before a handle is created.
            switch (normForm) {
                case NormalizationForm.FormC:
                    Normalizer = CreateUnicodeNormalizer(1, 0);
                    break;
                case NormalizationForm.FormD:
                    Normalizer = CreateUnicodeNormalizer(2, 0);
                    break;
                case NormalizationForm.FormKC:
                    Normalizer = CreateUnicodeNormalizer(5, 0);
                    break;
                case NormalizationForm.FormKD:
                    Normalizer = CreateUnicodeNormalizer(6, 0);
                    break;
                default:
                    throw new Exception("Unknown normalization methods");
            }
        }

        /// <summary>
        /// Releases the handle that the constructor created, once the object is collected.
        /// </summary>
        ~UnicodeNormalizer() {
            DestroyUnicodeNormalizer(Normalizer);
        }

        public string Normalize(string sInput, bool bFoldDigits) {
            // Null and empty input both give an empty string without calling native code.
            if (String.IsNullOrEmpty(sInput))
                return "";

            // A non-zero pointer is native memory holding the result. It is copied into a managed
            // string before FreeNormalizedString releases it, so these two calls must stay in this
            // order. A zero pointer makes the method return the input unchanged.
            IntPtr ptr = Normalize(Normalizer, sInput, bFoldDigits);
            if (ptr != IntPtr.Zero) {
                string outStr = Marshal.PtrToStringAuto(ptr);
                FreeNormalizedString(ptr);
                return outStr;
            }

            return sInput;
        }

        public string Normalize(string sInput) {
            return Normalize(sInput, false);
        }

        /// <summary>
        /// A shared FormC instance, created when the class is first used. Both DoNormalize
        /// overloads go through it, and digit folding is off unless asked for.
        /// </summary>
        private static UnicodeNormalizer GlobalNormalizer = new UnicodeNormalizer(NormalizationForm.FormC);

        public static string DoNormalize(string sInput, bool bFoldDigits) {
            return GlobalNormalizer.Normalize(sInput, bFoldDigits);
        }

        public static string DoNormalize(string sInput) {
            return DoNormalize(sInput, false);
        }
    }
}
