/*
 * Checks whether a file starts with a byte order mark: IsUnicode looks for the UTF-16
 * little-endian bytes FF FE and IsUTF8 for the UTF-8 bytes EF BB BF. Both open the file through
 * one shared static RetryFile and read only those first bytes. Both return false when the stream
 * is null or shorter than the mark.
 */
using System;
using System.IO;
using Common.IO;
using Common.Utils;

namespace Common.Text {
    public class FileTest {
        static RetryFile _retry = new RetryFile(5, new TimeSpan(0, 0, 60));
        public static bool IsUnicode(string sFilename) {
            bool fRet = false;
            try {
                using (Stream s = _retry.OpenRead(sFilename)) {
                    if (s != null) {
                        byte[] ch = new byte[2];
                        int nRead = s.Read(ch, 0, 2);
                        if (nRead == 2 && ch[0] == 0xff && ch[1] == 0xfe)
                            fRet = true;
                    }
                }
            } catch (Exception e) {
                // IsUnicode logs the error and rethrows it, while IsUTF8 below writes it to
                // standard error and returns false.
                Logger.WriteLine(e.ToString());
                throw;
            }
            return fRet;
        }

        public static bool IsUTF8(string sFilename) {
            bool fRet = false;
            try {
                using (Stream s = _retry.OpenRead(sFilename)) {
                    if (s != null) {
                        byte[] ch = new byte[3];
                        int nRead = s.Read(ch, 0, 3);
                        if (nRead == 3 && (ch[0] == 0xef && ch[1] == 0xbb && ch[2] == 0xbf))
                            fRet = true;
                    }
                }
            } catch (Exception e) {
                Console.Error.WriteLine(e);
            }
            return fRet;
        }
    }
}
