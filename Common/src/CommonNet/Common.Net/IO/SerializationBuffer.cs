/*
 * Reads or writes a compact little-endian binary format through an in-memory byte buffer over a
 * stream, in one direction per instance. m_lPos holds the stream position of the buffer's first
 * byte, m_iOffset is the cursor inside the buffer, and in read mode m_iLen counts the valid
 * buffered bytes. Each primitive read or write first checks the mode, then asks RequireReadBytes
 * or RequireWriteBytes for room, which refill or flush the buffer. Arrays carry a 4-byte count
 * prefix, or a 1-byte one in the "Short" variants. Close must run to push pending written bytes to
 * the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Common.IO
{
    public class SerializationBuffer : IDisposable
    {
        /// <summary>
        /// The stream is used in a single direction, so ReadWrite is rejected up front. iBufferSize
        /// is only the starting capacity; both Require methods grow the buffer when one value needs
        /// more.
        /// </summary>
        public SerializationBuffer(Stream s, FileAccess fa, bool fDisposeStream, int iBufferSize)
        {
            if (fa == FileAccess.ReadWrite)
            {
                throw new Exception("ReadWrite access to serialization buffer is not supported.");
            }
            m_stream = s;
            m_fa = fa;
            m_fDisposeStream = fDisposeStream;
            m_buffer = new byte[iBufferSize];
            m_iOffset = 0;
            m_iLen = 0;
            m_iBufferSize = iBufferSize;
            m_lPos = 0;
        }
        /// <summary>
        /// Read mode opens an existing file and Write mode creates or truncates it. The stream is
        /// owned, so Close also closes it, and both the stream and this buffer use 1 &lt;&lt; 18 =
        /// 262144 bytes.
        /// </summary>
        public SerializationBuffer(string sFilename, FileAccess fa)
            : this(new FileStream(
                  sFilename,
                  (fa == FileAccess.Read ? FileMode.Open : FileMode.Create),
                  fa, 
                  FileShare.Read | FileShare.Delete,
                  1 << 18), 
                  fa,
                  true, 
                  1 << 18) // large buffer to increase speed
        {
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// The sequence is lazy, and the file stays open until enumeration ends or the enumerator
        /// is disposed. Records are read until ser.Read throws EndOfStreamException. A record cut
        /// short by the end of the file also ends the sequence quietly instead of raising an error.
        /// </summary>
        public static IEnumerable<T> EnumerateFile<T>(string file, ISerializer<T> ser)
        {
            using (SerializationBuffer b = new SerializationBuffer(file, FileAccess.Read))
            {
                for (; ; )
                {
                    T toRet = default(T);
                    try
                    {
                        toRet = ser.Read(b);
                    }
                    catch (EndOfStreamException)
                    {
                        break;
                    }
                    yield return toRet;
                }
            }
        }
        public static void WriteEnumerationToFile<T>(IEnumerable<T> e, string file, ISerializer<T> ser)
        {
            // Disposing at the end of the using block runs Close, which writes out the last
            // buffered bytes.
            using (SerializationBuffer b = new SerializationBuffer(file, FileAccess.Write))
            {
                foreach (T t in e)
                {
                    ser.Write(b, t);
                }
            }
        }

        /// <summary>
        /// Nulling m_stream at the end makes any later Close or Dispose do nothing.
        /// </summary>
        public void Close()
        {
            if (m_stream != null)
            {
                if (m_fa == FileAccess.Write)
                {
                    if (m_iOffset > 0)
                    {
                        m_stream.Write(m_buffer, 0, m_iOffset);
                    }
                    m_iLen = m_iOffset = 0;
                    m_stream.Flush();
                }
                else if (m_iLen > m_iOffset && !m_fDisposeStream && m_stream.CanSeek)
                {
                    m_stream.Seek(m_iOffset - m_iLen, SeekOrigin.Current);
                }
                if (m_fDisposeStream)
                {
                    m_stream.Close();
                }
                m_stream = null;
            }
        }
        protected Stream m_stream;
        protected FileAccess m_fa;
        protected bool m_fDisposeStream;
        protected byte[] m_buffer;
        /// <summary>
        /// Index of the next byte to read or write within m_buffer.
        /// </summary>
        protected int m_iOffset;
        /// <summary>
        /// Read mode only: how many bytes of m_buffer hold data from the stream; bytes at or past
        /// this index are stale.
        /// </summary>
        protected int m_iLen;
        protected int m_iBufferSize;
        /// <summary>
        /// Stream position of m_buffer[0], advanced by the consumed or flushed byte count whenever
        /// the buffer is refilled or written out.
        /// </summary>
        protected long m_lPos;
        /// <summary>
        /// UTF-8 without a byte-order mark, used for both WriteString and ReadString.
        /// </summary>
        protected Encoding m_enc = new UTF8Encoding(false);

        public long Position
        {
            // Valid in both modes because m_lPos marks where the buffer starts in the stream.
            get { return m_lPos + m_iOffset; }
            set
            {
                // Pending written bytes go out before the seek so they land at their old position.
                // In read mode the buffered data is simply dropped and reloaded from the new
                // position on the next read.
                if (m_fa == FileAccess.Write && m_iOffset > 0)
                {
                    m_stream.Write(m_buffer, 0, m_iOffset);
                }
                m_stream.Seek(value, SeekOrigin.Begin);
                m_lPos = value;
                m_iLen = 0;
                m_iOffset = 0;
            }
        }
        public byte ReadByte()
        {
            CheckMode(FileAccess.Read);
            RequireReadBytes(1);
            return m_buffer[m_iOffset++];
        }
        [CLSCompliant(false)]
        public ushort ReadShort()
        {
            CheckMode(FileAccess.Read);
            RequireReadBytes(2);
            // Little-endian: bytes 0x34, 0x12 give 0x1234.
            ushort s = (ushort)(m_buffer[m_iOffset] + (m_buffer[m_iOffset + 1] << 8));
            m_iOffset += 2;
            return s;
        }
        public int ReadInt()
        {
            CheckMode(FileAccess.Read);
            RequireReadBytes(4);
            // The fourth byte shifted by 24 sets the int's sign bit, so bytes FF FF FF FF read as
            // -1.
            int i = m_buffer[m_iOffset] + (m_buffer[m_iOffset + 1] << 8)
                + (m_buffer[m_iOffset + 2] << 16) + (m_buffer[m_iOffset + 3] << 24);
            m_iOffset += 4;
            return i;
        }
        [CLSCompliant(false)]
        public uint ReadUint()
        {
            CheckMode(FileAccess.Read);
            RequireReadBytes(4);
            uint ui = (uint)(m_buffer[m_iOffset] + (m_buffer[m_iOffset + 1] << 8)
                + (m_buffer[m_iOffset + 2] << 16) + (m_buffer[m_iOffset + 3] << 24));
            m_iOffset += 4;
            return ui;
        }
        [CLSCompliant(false)]
        public ulong ReadUlong()
        {
            CheckMode(FileAccess.Read);
            RequireReadBytes(8);
            ulong ulo =
                  (ulong)m_buffer[m_iOffset + 0]
                + ((ulong)m_buffer[m_iOffset + 1] << 8)
                + ((ulong)m_buffer[m_iOffset + 2] << 16)
                + ((ulong)m_buffer[m_iOffset + 3] << 24)
                + ((ulong)m_buffer[m_iOffset + 4] << 32)
                + ((ulong)m_buffer[m_iOffset + 5] << 40)
                + ((ulong)m_buffer[m_iOffset + 6] << 48)
                + ((ulong)m_buffer[m_iOffset + 7] << 56);
            m_iOffset += 8;
            return ulo;
        }
        public double ReadDouble()
        {
            // Reinterprets the 8 raw bits written by WriteDouble, so values, including NaN
            // payloads, round-trip exactly.
            return System.BitConverter.Int64BitsToDouble((long)this.ReadUlong());
        }
        public void WriteByte( byte b)
        {
            CheckMode(FileAccess.Write);
            RequireWriteBytes(1);
            m_buffer[m_iOffset++] = b;
        }
        /// <summary>
        /// Only the low 16 bits of i are kept; 0x12345 is written as 45 23.
        /// </summary>
        public void WriteShort( int i)
        {
            CheckMode(FileAccess.Write);
            RequireWriteBytes(2);
            m_buffer[m_iOffset++] = (byte)(i & 0xff);
            m_buffer[m_iOffset++] = (byte)((i >> 8) & 0xff);
        }

        public void WriteInt( int i)
        {
            CheckMode(FileAccess.Write);
            RequireWriteBytes(4);
            m_buffer[m_iOffset++] = (byte)(i & 0xff);
            m_buffer[m_iOffset++] = (byte)((i >> 8) & 0xff);
            m_buffer[m_iOffset++] = (byte)((i >> 16) & 0xff);
            m_buffer[m_iOffset++] = (byte)((i >> 24) & 0xff);
        }
        /// <summary>
        /// Produces exactly the same bytes as WriteUlong.
        /// </summary>
        public void WriteLong( ulong i)
        {
            CheckMode(FileAccess.Write);
            RequireWriteBytes(8);
            m_buffer[m_iOffset++] = (byte)(i & 0xff);
            m_buffer[m_iOffset++] = (byte)((i >> 8) & 0xff);
            m_buffer[m_iOffset++] = (byte)((i >> 16) & 0xff);
            m_buffer[m_iOffset++] = (byte)((i >> 24) & 0xff);
            m_buffer[m_iOffset++] = (byte)((i >> 32) & 0xff);
            m_buffer[m_iOffset++] = (byte)((i >> 40) & 0xff);
            m_buffer[m_iOffset++] = (byte)((i >> 48) & 0xff);
            m_buffer[m_iOffset++] = (byte)((i >> 56) & 0xff);
        }
        [CLSCompliant(false)]
        public void WriteUint( uint i)
        {
            CheckMode(FileAccess.Write);
            RequireWriteBytes(4);
            m_buffer[m_iOffset++] = (byte)(i & 0xff);
            m_buffer[m_iOffset++] = (byte)((i >> 8) & 0xff);
            m_buffer[m_iOffset++] = (byte)((i >> 16) & 0xff);
            m_buffer[m_iOffset++] = (byte)((i >> 24) & 0xff);
        }

        // Short number prefix means a byte specifying # of objects that follows
        [CLSCompliant(false)]
        public uint[] ReadShortUintArray()
        {
            int iL = this.ReadByte();
            uint[] rgi = new uint[iL];
            for (int i = 0; i < iL; i++)
            {
                rgi[i] = this.ReadUint();
            }
            return rgi;
        }

        [CLSCompliant(false)]
        public void WriteShortUintArray(uint[] rgi)
        {
            // Callers must keep arrays to 255 elements or fewer: the count byte holds only the
            // length's low 8 bits, while every element is still written.
            this.WriteByte((byte)rgi.Length);
            for (int i = 0; i < rgi.Length; i++)
            {
                this.WriteUint(rgi[i]);
            }
        }
        public void WriteIntArray(int[] rgi)
        {
            this.WriteInt(rgi.Length);
            for (int i = 0; i < rgi.Length; i++)
            {
                this.WriteInt(rgi[i]);
            }
        }

        /// <summary>
        /// The count byte has the same 255-element limit as WriteShortUintArray; ReadShortIntArray
        /// is the matching reader.
        /// </summary>
        public void WriteShortIntArray(int[] rgi)
        {
            this.WriteByte((byte)rgi.Length );
            for (int i = 0; i < rgi.Length; i++)
            {
                this.WriteInt(rgi[i]);
            }
        }
        public int[] ReadShortIntArray()
        {
            int[] rgi = new int[this.ReadByte()];
            for (int i = 0; i < rgi.Length; i++)
            {
                rgi[i] = this.ReadInt();
            }
            return rgi;
        }
        public void WriteDoubleArray(double[] rgf)
        {
            this.WriteInt(rgf.Length);
            for (int i = 0; i < rgf.Length; i++)
            {
                this.WriteDouble(rgf[i]);
            }
        }
        public void WriteFloatArray(float[] rgf)
        {
            this.WriteInt(rgf.Length);
            for (int i = 0; i < rgf.Length; i++)
            {
                this.WriteFloat(rgf[i]);
            }
        }
        [CLSCompliant(false)]
        public void WriteUlong(ulong u)
        {
            CheckMode(FileAccess.Write);
            RequireWriteBytes(8);
            m_buffer[m_iOffset++] = (byte)(u & 0xff);
            m_buffer[m_iOffset++] = (byte)((u >> 8) & 0xff);
            m_buffer[m_iOffset++] = (byte)((u >> 16) & 0xff);
            m_buffer[m_iOffset++] = (byte)((u >> 24) & 0xff);
            m_buffer[m_iOffset++] = (byte)(((u >> 32) & 0xff));
            m_buffer[m_iOffset++] = (byte)(((u >> 40) & 0xff));
            m_buffer[m_iOffset++] = (byte)(((u >> 48) & 0xff));
            m_buffer[m_iOffset++] = (byte)(((u >> 56) & 0xff));
        }
        /// <summary>
        /// Layout is a 4-byte byte count followed by the UTF-8 bytes with no terminator; an empty
        /// string writes only the count 0. The string is encoded first because the count is the
        /// encoded length, not the character count.
        /// </summary>
        public void WriteString(string s)
        {
            byte[] rgb = m_enc.GetBytes(s);
            CheckMode(FileAccess.Write);
            this.WriteInt(rgb.Length);
            RequireWriteBytes(rgb.Length + 1);
            Array.Copy(rgb, 0, m_buffer, m_iOffset, rgb.Length);
            m_iOffset += rgb.Length;
        }
        public string ReadString()
        {
            int iLen = this.ReadInt();
            byte[] rgb = new byte[iLen ];
            // A string longer than the buffer makes RequireReadBytes grow the buffer to fit it.
            RequireReadBytes(iLen);
            Array.Copy(m_buffer, m_iOffset, rgb, 0, iLen);
            m_iOffset += iLen;
            return m_enc.GetString(rgb);
        }
        public void WriteDouble(double d)
        {
            WriteUlong((ulong)System.BitConverter.DoubleToInt64Bits(d));
        }
        /// <summary>
        /// BitConverter uses the machine's native byte order here, unlike the explicit
        /// little-endian integer writers; ReadFloat reverses the same way.
        /// </summary>
        public void WriteFloat(float f)
        {
            byte[] rgb = System.BitConverter.GetBytes(f);
            WriteByte(rgb[0]);
            WriteByte(rgb[1]);
            WriteByte(rgb[2]);
            WriteByte(rgb[3]);
        }
        public float ReadFloat()
        {
            // Array-initializer elements are evaluated left to right, so the bytes come back in
            // the order WriteFloat wrote them.
            byte[] rgb = new byte[4] { this.ReadByte(), this.ReadByte(), this.ReadByte(), this.ReadByte() };
            return System.BitConverter.ToSingle(rgb, 0);
        }
        public int[] ReadIntArray()
        {
            int[] rgi = new int[this.ReadInt()];
            for (int i = 0; i < rgi.Length; i++)
            {
                rgi[i] = this.ReadInt();
            }
            return rgi;
        }
        public double[] ReadDoubleArray()
        {
            double[] rgf = new double[this.ReadInt()];
            for (int i = 0; i < rgf.Length; i++)
            {
                rgf[i] = this.ReadDouble();
            }
            return rgf;
        }
        public float[] ReadFloatArray()
        {
            float[] rgf = new float[this.ReadInt()];
            for (int i = 0; i < rgf.Length; i++)
            {
                rgf[i] = this.ReadFloat();
            }
            return rgf;
        }
        /// <summary>
        /// Every primitive read and write calls this first, so a buffer opened for one direction
        /// throws on the other.
        /// </summary>
        protected void CheckMode(FileAccess fileAccess)
        {
            if (fileAccess != m_fa)
            {
                throw new Exception("Cannot perform "
                    + fileAccess + " access on a serialization buffer opened for "
                    + m_fa);
            }
        }
        /// <summary>
        /// Ensures that at least p unread bytes sit at m_buffer[m_iOffset]. Unread bytes move to
        /// the front, m_lPos advances by the consumed count, and the stream fills the rest.
        /// Example: size 8, m_iLen 8, offset 6, p 4: two bytes move to the front, m_lPos grows by
        /// 6, and up to 6 more bytes are read.
        /// </summary>
        protected void RequireReadBytes(int p)
        {
            int iRemaining = m_iLen - m_iOffset;
            if (p <= iRemaining)
            {
                return;
            }
            if (iRemaining > 0)
            {
                Array.Copy(m_buffer, this.m_iOffset, m_buffer, 0, iRemaining);
            }
            m_lPos += m_iOffset;
            m_iOffset = 0;
            m_iLen = iRemaining;
            byte[] bT;
            // A single value larger than the whole buffer, such as a long string, replaces the
            // buffer with one exactly p bytes long and keeps the unread bytes.
            if (p > m_iBufferSize)
            {
                bT = new byte[p];
                Array.Copy(m_buffer, bT, m_iLen);
                m_buffer = bT;
                m_iBufferSize = p;
            }
            int iToRead = m_iBufferSize - iRemaining;

            int iChunk = 0;
            // Stream.Read may return fewer bytes than asked, so reading repeats until the buffer
            // is full or the stream returns 0 at its end.
            do
            {
                iChunk = m_stream.Read(m_buffer, m_iLen, iToRead);
                m_iLen += iChunk;
                iToRead -= iChunk;
            } while (iChunk > 0 && iToRead > 0);
            // Too few bytes at end of stream throws EndOfStreamException. EnumerateFile treats
            // this as the end of its records.
            if (m_iLen < p)
            {
                throw new EndOfStreamException();
            }
        }
        /// <summary>
        /// Ensures room for p more bytes. Pending bytes go to the stream first, and the buffer
        /// grows to exactly p when it is too small. Example: size 8, offset 6, p 4: the 6 bytes are
        /// written, m_lPos grows by 6, and the offset resets to 0.
        /// </summary>
        private void RequireWriteBytes(int p)
        {
            int iRemaining = m_iBufferSize - m_iOffset;
            if (p <= iRemaining)
            {
                return;
            }
            if (m_iOffset > 0)
            {
                m_stream.Write(m_buffer, 0, m_iOffset);
                m_lPos += m_iOffset;
                m_iOffset = 0;
            }
            if (m_iBufferSize < p)
            {
                m_buffer = new byte[p];
                m_iBufferSize = p;
            }
        }
    }
}
