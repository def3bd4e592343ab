/*
 * Guesses a file's text encoding from its leading byte-order mark and returns the caller's default
 * when no recognized mark is present. The public overload opens the file read-only, passes the
 * stream to the private detector and closes it afterwards. The detector reads up to four leading
 * bytes and then seeks back to where it started.
 */
using System;
using System.Text;
using System.IO;

namespace BelviNex
{
    public class FileEncoding
    {
        /// <summary>
        /// The private overloads fall back to Encoding.Default.
        /// </summary>
        private static Encoding GetFileEncoding(string fileName)
        {
            return GetFileEncoding(fileName, Encoding.Default);
        }

        private static Encoding GetFileEncoding(FileStream stream)
        {
            return GetFileEncoding(stream, Encoding.Default);
        }

        public static Encoding GetFileEncoding(string fileName, Encoding defaultEncoding)
        {
            FileStream stream = null;
            stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            Encoding enc = GetFileEncoding(stream, defaultEncoding);
            stream.Close();
            return enc;
        }

        private static Encoding GetFileEncoding(FileStream stream, Encoding defaultEncoding)
        {
            // Streams shorter than two bytes keep the default encoding.
            Encoding enc = defaultEncoding;
            // Check the BOM
            if (stream != null && stream.Length >= 2)
            {
                byte byte1 = 0;
                byte byte2 = 0;
                byte byte3 = 0;
                byte byte4 = 0;
                // Seeking to the beginning returns 0, so curPos is 0 and the final Seek leaves the
                // stream at its start.
                long curPos = stream.Seek(0, SeekOrigin.Begin);
                stream.Seek(0, SeekOrigin.Begin);
                int data = stream.ReadByte();
                byte1 = Convert.ToByte(data);
                byte2 = Convert.ToByte(stream.ReadByte());

                // Bytes past the end of the file stay 0, so a two-byte file containing FF FE still
                // counts as UTF-16LE.
                if (stream.Length >= 3)
                {
                    byte3 = Convert.ToByte(stream.ReadByte());
                }
                if (stream.Length >= 4)
                {
                    byte4 = Convert.ToByte(stream.ReadByte());
                }

                if (byte1 == 0xfe && byte2 == 0xff)
                {
                    // UTF-16BE
                    enc = Encoding.BigEndianUnicode;
                }
                // FF FE is taken as little-endian UTF-16 only when the third byte is not FF; FF FE
                // FF falls through and keeps the default.
                if (byte1 == 0xff && byte2 == 0xfe && byte3 != 0xff)
                {

                    enc = Encoding.Unicode;

                }
                // The three checks test different first bytes, so at most one of them can match.
                if (byte1 == 0xef && byte2 == 0xbb && byte3 == 0xbf)
                {
                    // UTF-8
                    enc = Encoding.UTF8;
                }
                stream.Seek(curPos, SeekOrigin.Begin);
            }
            return enc;
        }
    }
}
