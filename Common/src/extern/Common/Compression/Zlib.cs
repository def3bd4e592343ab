using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;

namespace Common.Compression
{
    public static class ZlibHelpers
    {
        /// <summary>
        /// A quick & dirty version of Zlib decompression. It reads into a fixed buffer, collects the chunks and joins them at the end.
        /// </summary>
        public static byte[] ZlibDecompress(byte [] rgb)
        {
            byte[] buf = new byte[4096];
            List<byte[]> buffers = new List<byte[]>();
            int iTotalLen = 0;
            using (ZlibStream zValue = new ZlibStream(new MemoryStream(rgb), CompressionMode.Decompress))
            {
                while (true)
                {
                    // buf is reused on every pass, so each chunk is copied out before the next
                    // Read overwrites it.
                    int i = zValue.Read(buf, 0, 4096);
                    if (i == 0) break;
                    iTotalLen += i;
                    buffers.Add(CopyPrefix(buf, i));
                }
            }

            // The chunks are joined only once the stream is drained, because the total length is
            // unknown until then.
            byte[] tValue = new byte[iTotalLen];
            int iPos = 0;
            for (int i = 0; i < buffers.Count; i++)
            {
                byte[] b = buffers[i];
                int iLen = b.Length;
                Array.Copy(b, 0, tValue, iPos, iLen);
                iPos += iLen;
            }
            return tValue;
        }

        /// <summary>
        /// A quick & dirty Zlib compression routine. It only uses one buffer which is dynamically sized.
        /// </summary>
        public static byte[] ZlibCompress(byte[] rgb)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so ms stays usable after z is disposed. Disposing z first
                // writes out the remaining compressed data.
                using (ZlibStream z = new ZlibStream(ms, CompressionMode.Compress, true))
                {
                    z.Write(rgb, 0, rgb.Length);
                }
                // GetBuffer can return an array larger than the data written, so only the first
                // Length bytes are copied.
                return CopyPrefix(ms.GetBuffer(), (int)ms.Length);
            }
        }
        
        private static byte[] CopyPrefix(byte[] buffer, int iPrefixLen)
        {
            byte[] res = new byte[iPrefixLen];
            Array.Copy(buffer, res, iPrefixLen);
            return res;
        }

        /// <summary>
        /// Not yet implemented.
        /// </summary>
        public static byte[] ZlibCompressFaster(byte[] rgb)
        {
            throw new Exception("NYI!");
        }
    }
}
