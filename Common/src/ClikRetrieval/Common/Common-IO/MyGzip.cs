/*
 * Wraps the native zlib gz file functions in a forward-only .NET Stream over a gzip file on disk.
 * A constructor opens the file through gzopen in either read or write mode. The handle gzopen
 * returns is shared by Read, Write and Close until Close sets it back to zero. Length, Position,
 * Seek and SetLength all throw NotSupportedException, and CanRead or CanWrite follow the access
 * chosen at open.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Common.Utils;

namespace Common.IO
{
    public class ZlibGZipStream : Stream
    {
        #region Dll-imports
        /// <summary>
        /// Cdecl entry points into the native zlib library; gzread and gzwrite take raw pointers,
        /// so callers pin managed arrays before passing them in.
        /// </summary>
        [DllImport("ZLIB1.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr gzopen(string name, string mode);

        [DllImport("zlib1.dll", CallingConvention = CallingConvention.Cdecl)]
        internal unsafe static extern int gzread(IntPtr file, byte* buf, int capacity);

        [DllImport("zlib1.dll", CallingConvention = CallingConvention.Cdecl)]        
        internal unsafe static extern int gzwrite(IntPtr file, byte* buf, int len);

        [DllImport("zlib1.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int gzclose(IntPtr file);

        [DllImport("zlib1.dll", CallingConvention = CallingConvention.Cdecl)]
        internal unsafe static extern long crc32(long crc, byte* buf, int len);
        #endregion

        protected string m_strFile;
        /// <summary>
        /// Native gz handle from gzopen; IntPtr.Zero means the file is not open or is already
        /// closed.
        /// </summary>
        private IntPtr m_piFile;
        protected FileAccess m_fa;

        /// <summary>
        /// Open a gzipped file.
        /// </summary>
        /// <param name="filename">What to open.</param>
        /// <param name="fa">Can be read, or write.</param>
        public ZlibGZipStream(string filename, FileAccess fa)
        {
            // With no level given, writes use compression level 3.
            Open(filename, fa, 3);
        }

        public ZlibGZipStream(string filename, FileAccess fa, int nCompressionLevel)
        {
            Open(filename, fa, nCompressionLevel);
        }

        /// <summary>
        /// Builds the gzopen mode string from the access: "rb" for reading, or "wb" followed by the
        /// level for writing, so level 3 gives "wb3". Any other access, such as ReadWrite, throws
        /// before a file is touched.
        /// </summary>
        private void Open(string filename, FileAccess fa, int nCompressionLevel)
        {
            m_fa = fa;
            string sMode;
            switch (fa)
            {
                case FileAccess.Read:
                    sMode = "rb";
                    break;
                case FileAccess.Write:
                    sMode = string.Format("wb{0}", nCompressionLevel);
                    break;
                default:
                    throw new IOException("Unsupported file access " + fa);
            }
            // The open goes through Retry.Invoke with the shared default try count and interval. A
            // zero handle left afterwards becomes an IOException naming the file.
            Retry.Invoke(() => m_piFile = gzopen(filename, sMode), RetryIoBase.DefaultTryCount, RetryIoBase.DefaultTryInterval);
            m_strFile = filename;
            if (m_piFile == IntPtr.Zero)
                throw new IOException("Failed to open file " + filename);
        }

        protected override void Dispose(bool disposing)
        {
            Close();
        }

        /// <summary>
        /// Once the handle is zero, further calls return at once, so Dispose after Close does not
        /// call gzclose twice. gzclose also writes out the remaining compressed data of a file
        /// opened for writing.
        /// </summary>
        public override void Close()
        {
            if (m_piFile == IntPtr.Zero)
                return;
            gzclose(m_piFile);
            m_piFile = IntPtr.Zero;
        }

        public override bool CanTimeout
        {
            get { return false; }
        }

        public override bool CanRead
        {
            get { return m_fa == FileAccess.Read; }
        }

        public override bool CanWrite
        {
            get { return m_fa == FileAccess.Write; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        /// <summary>
        /// Does nothing; data held by zlib reaches the file only when Close calls gzclose.
        /// </summary>
        public override void Flush()
        {
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Pins the buffer and hands gzread a pointer offset bytes in. The result is the count of
        /// uncompressed bytes read, with 0 at end of file, and -1 is turned into an IOException.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int i = 0;
            unsafe
            {
                fixed (byte* ptr = buffer)
                    i = gzread(m_piFile, ptr + offset, count);
            }
            if (i == -1)
                throw new IOException(string.Format("Failed to read from file {0}!", m_strFile));
            return i;
        }

        /// <summary>
        /// Re-calls gzwrite until all count bytes are written, advancing the pointer by each
        /// returned count. A return of 0 is treated as failure and throws.
        /// </summary>
        public override unsafe void Write(byte[] buffer, int offset, int count)
        {
            fixed (byte* ptr0 = buffer)
            {
                byte* ptr = ptr0 + offset;
                while (count > 0)
                {
                    int i = gzwrite(m_piFile, ptr, count);
                    if (i == 0)
                        throw new IOException(string.Format("Failed to write to file {0}!", m_strFile));
                    count -= i;
                    ptr += i;
                }
            }        
        }
    }
}
