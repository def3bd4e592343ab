/*
 * Opens text and binary readers and writers over files that may be gzip-compressed, choosing
 * ZlibGZipStream or a RetryFile stream by flag or by a ".gz" extension. It also checks a gzip
 * file's CRC, resolves a ".gz" name to an existing file, and compresses or decompresses byte
 * arrays in memory with GZipStream.
 */
using System;
using System.IO;
using System.Text;
using System.IO.Compression;

namespace Common.IO
{
    public static class GZHelper
    {
        public static StreamReader OpenReader(string sFilename, Encoding e)
        {
            return new StreamReader(new ZlibGZipStream(sFilename, FileAccess.Read), e);
        }

        /// <summary>
        /// Open stream reader and detect encoding by looking for a BOM. Use this if you don't know the encoding a priori and you think the input
        /// has a byte-order marker.
        /// </summary>
        /// <param name="sFilename">Filename of gzipped file</param>
        /// <param name="e">Default encoding to use</param>
        /// <returns>StreamReader which will autodetect encoding from BOM</returns>
        public static StreamReader OpenReaderAndDetectEncoding(string sFilename, Encoding e)
        {
            // Passing true lets the StreamReader switch to the encoding named by a byte-order
            // mark, so e applies only when the decompressed text has no BOM.
            return new StreamReader(new ZlibGZipStream(sFilename, FileAccess.Read), e, true);
        }

        public static StreamWriter OpenWriter(string sFilename, Encoding e)
        {
            return new StreamWriter(new ZlibGZipStream(sFilename, FileAccess.Write), e);
        }

        public static StreamWriter OpenWriter(string sFilename, Encoding e, int nCompressionLevel)
        {
            return new StreamWriter(new ZlibGZipStream(sFilename, FileAccess.Write, nCompressionLevel), e);
        }

        /// <summary>
        /// Open reader and assume compressed if the fCompressed is set to true
        /// </summary>
        public static StreamReader OpenReader(string sFilename, Encoding e, bool fCompressed)
        {
            if (fCompressed)
            {
                return OpenReader(sFilename, e);
            }
            else
            {
                // The last argument turns BOM detection off, so plain files are decoded with e as
                // given.
                return RetryFile.Default.OpenText(sFilename, e, false);
            }
        }

        /// <summary>
        /// Open reader, assume compressed if the fCompressed is set to true, and autodetect encoding from BOM.
        /// If fCompressed is not true and no BOM is found, the encoding specified in the e parameter is used.
        /// </summary>
        public static StreamReader OpenReaderAndDetectEncoding(string sFilename, Encoding e, bool fCompressed)
        {
            if (fCompressed)
            {
                return OpenReaderAndDetectEncoding(sFilename, e);
            }
            else
            {
                return RetryFile.Default.OpenText(sFilename, e, true);
            }
        }

        public static StreamWriter OpenWriter(string sFilename, Encoding e, bool fCompressed)
        {
            if (fCompressed)
            {
                return OpenWriter(sFilename, e);
            }
            else
            {
                return RetryFile.Default.CreateText(sFilename, e);
            }
        }

        public static BinaryReader OpenBinaryReader(string sFileName)
        {
            return new BinaryReader(new ZlibGZipStream(sFileName, FileAccess.Read));
        }

        public static BinaryReader OpenBinaryReader(string sFileName, bool fCompressed)
        {
            if (fCompressed)
            {
                return OpenBinaryReader(sFileName);
            }
            else
            {
                return new BinaryReader(RetryFile.Default.OpenRead(sFileName));
            }
        }

        public static BinaryWriter OpenBinaryWriter(string sFileName)
        {
            return new BinaryWriter(new ZlibGZipStream(sFileName, FileAccess.Write));
        }

        public static BinaryWriter OpenBinaryWriter(string sFileName, bool fCompressed)
        {
            if (fCompressed)
            {
                return OpenBinaryWriter(sFileName);
            }
            else
            {
                return new BinaryWriter(RetryFile.Default.OpenWrite(sFileName)); 
            }
        }

        public static StreamReader OpenReaderMaybeGZ(string sFilename, Encoding e)
        {
            // The extension test ignores case, so "data.GZ" is read compressed while "data.gz.txt"
            // is not.
            return OpenReader(sFilename, e, Path.GetExtension(sFilename).ToLower() == ".gz");
        }

        public static StreamReader OpenReaderMaybeGZDetectEncoding(string sFilename, Encoding e)
        {
            return OpenReaderAndDetectEncoding(sFilename, e, Path.GetExtension(sFilename).ToLower() == ".gz");
        }

        public static StreamWriter OpenWriterMaybeGZ(string sFilename, Encoding e)
        {
            return OpenWriter(sFilename, e, Path.GetExtension(sFilename).ToLower() == ".gz");
        }

        /// <summary>
        /// Compares the CRC stored in the gzip trailer with one computed over the fully
        /// decompressed content; a file shorter than 8 bytes throws instead of returning false.
        /// </summary>
        public static unsafe bool IsValidGZ(string filename)
        {
            byte[] header = new byte[8];
            Int64 checksum = 0;
            using (FileStream fs = RetryFile.Default.OpenRead(filename))
            {
                if (fs.Length < 8)
                    throw new InvalidDataException(String.Format("Failed to read from invalid gz file {0}!",filename));

                // The gzip trailer's last 8 bytes are CRC32 then uncompressed size, so this reads
                // only the 4 CRC bytes. The array's upper 4 bytes stay zero, so ToInt64 yields the
                // CRC as a non-negative value.
                fs.Position = fs.Length - 8;
                fs.Read(header, 0, 4);
                checksum = System.BitConverter.ToInt64(header, 0);
            }

            using (BinaryReader br = OpenBinaryReader(filename, true))
            {
                int bufsize = 1024 * 1024;
                header = new byte[bufsize];
                // Pins an empty array and the 1 MB buffer so their addresses can be passed to
                // crc32.
                fixed (byte* tmp = new byte[] { }, tmpHeader = header)
                {
                    // A zero-length call over the empty array gives the starting CRC value that
                    // the loop then extends chunk by chunk.
                    Int64 crc = ZlibGZipStream.crc32(0, tmp, 0);
                    int read = -1;
                    while ((read = br.Read(header, 0, bufsize)) > 0)
                    {
                        crc = ZlibGZipStream.crc32(crc, tmpHeader, read);
                    }

                    return crc == checksum;
                }
            }
        }

        /// <summary>
        /// Requires a ".gz" name. If only the uncompressed twin exists, for example "a.txt" for
        /// "a.txt.gz", the caller's variable is rewritten to that name. When both exist, the .gz
        /// name is kept.
        /// </summary>
        public static bool FileMaybeGzExists(ref string filename)
        {
            if (Path.GetExtension(filename).ToLowerInvariant() != ".gz")
                throw new ArgumentException("Input filename must have .gz extension");
            if (File.Exists(filename))
                return true;
            string fileNoGzExt = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename));
            if (File.Exists(fileNoGzExt))
            {
                filename = fileNoGzExt;
                return true;
            }

            return false;
        }

        public static byte[] GetBytesFromGzip(byte[] rgb)
        {
            return GZHelper.GetBytesFromGzip(rgb, 0, rgb.Length);
        }

        /// <summary>
        /// Decompresses the given slice of rgb entirely in memory, copying through a 64 KB buffer.
        /// </summary>
        public static byte[] GetBytesFromGzip(byte[] rgb, int start, int count)
        {
            using (MemoryStream msTo = new MemoryStream())
            {
                using (var cs = new System.IO.Compression.GZipStream(new MemoryStream(rgb, start, count),
                        CompressionMode.Decompress))
                {
                    cs.CopyTo(msTo, 64 * 1024);
                }
                return msTo.ToArray();
            }
        }

        public static byte[] GetGzipFromBytes(byte[] rgb)
        {
            return GZHelper.GetGzipFromBytes(rgb, 0, rgb.Length);
        }

        public static byte[] GetGzipFromBytes(byte[] rgb, int start, int count)
        {
            using (MemoryStream msTo = new MemoryStream())
            {
                // The GZipStream must be disposed before ToArray so that its final block and
                // trailer reach msTo. Disposing it also closes msTo, but ToArray still works on a
                // closed MemoryStream.
                using (var cs = new System.IO.Compression.GZipStream(msTo,
                        CompressionMode.Compress))
                {
                    cs.Write(rgb, start, count);
                }

                return msTo.ToArray();
            }
        }
    }
}
