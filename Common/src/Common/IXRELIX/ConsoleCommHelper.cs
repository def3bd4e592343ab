/*
 * Turns the process's standard input and output into a private byte channel for a line-and-length
 * protocol. Console reads are pointed at an empty stream and Console writes at standard error, so
 * other code cannot disturb the channel. The nested Buffer holds up to 4096 bytes read from stdin.
 * ReadLine and ReadData refill it only when it is empty, then take bytes from its front. Each
 * write goes straight to stdout and is flushed at once.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Common.IXRELIX
{
	public class ConsoleCommHelper
	{
		protected class Buffer {
			protected Stream m_stream;
			protected byte[] m_rgb;
			protected int m_iCount;
			protected AsyncCallback m_callback;
			protected System.Threading.ManualResetEvent m_mre = new System.Threading.ManualResetEvent(false);

			public Buffer(Stream s) {
				m_stream = s;
				m_rgb = new byte[4096];
				m_iCount = 0;
				m_callback = new AsyncCallback(this.Finished);
			}

			public void FillIfEmpty() {
				if(!Empty) return;
				if(!Fill()) throw new Exception("Hit EOF when reading data!");
			}
			public bool Empty { get { return m_iCount == 0; } }
			public bool Fill() {
				// Fill is only reached through FillIfEmpty, so the whole 4096-byte array is free
				// for the read.
				int iSpace = m_rgb.Length - m_iCount;

				m_mre.Reset();
				IAsyncResult iar = m_stream.BeginRead(m_rgb, m_iCount, iSpace, m_callback, this);
				// The callback sets the event; Fill then waits up to 600 seconds before calling
				// EndRead. A read of zero bytes means end of stream, so Fill returns false and
				// FillIfEmpty throws.
				if(!m_mre.WaitOne(600 * 1000, false))
					throw new Exception("Timed out waiting for new line!");
				int c = m_stream.EndRead(iar);

				m_iCount += c;
				return c > 0;
			}

			protected void Finished(IAsyncResult iar) {
				m_mre.Set();
			}

			public int Available { get { return m_iCount; } }
			public void Extract(byte[] rgbDest, int iOffset, int iCount) {
				if(iCount > m_iCount)
					throw new Exception("Attempt to extract more data than is available!");
				Array.Copy(m_rgb, 0, rgbDest, iOffset, iCount);
				int iNewCount = m_iCount - iCount;
				// Moves the unread bytes down so index 0 is always the next byte. For example,
				// with 10 bytes held, extracting 4 moves bytes 4..9 to 0..5 and leaves a count of
				// 6.
				Array.Copy(m_rgb, iCount, m_rgb, 0, iNewCount);
				m_iCount = iNewCount;
			}
			public string ExtractAsString(Encoding e, int iCount) {
				if(iCount > m_iCount)
					throw new Exception("Attempt to extract more data than is available!");
				string sResult = e.GetString(m_rgb, 0, iCount);
				int iNewCount = m_iCount - iCount;
				Array.Copy(m_rgb, iCount, m_rgb, 0, iNewCount);
				m_iCount = iNewCount;
				return sResult;
			}
			public string ExtractAsString(Encoding e) {
				string sResult = e.GetString(m_rgb, 0, m_iCount);
				m_iCount = 0;
				return sResult;
			}

			public int ByteIndex(byte b) {
				for(int i=0; i<m_iCount; ++i)
					if(m_rgb[i] == b)
						return i;
				return -1;
			}
		}

		protected Encoding m_encASCII;
		protected byte m_bNewline;

		protected Stream m_streamOut;
		protected Stream m_streamIn;
		protected Buffer m_buffer;

		public ConsoleCommHelper() {
			m_encASCII = Encoding.ASCII;
			m_bNewline = m_encASCII.GetBytes("\n")[0];

			// Save the original stdin/stdout.
			m_streamIn = Console.OpenStandardInput();
			m_streamOut = Console.OpenStandardOutput();

			// Shut off any console-using routines.
			Console.SetIn(new StreamReader(new MemoryStream()));
			// Anything written through Console.Out now goes to stderr, so stdout carries only
			// protocol data.
			Console.SetOut(Console.Error);

			// Set up the buffer.
			m_buffer = new Buffer(m_streamIn);
		}

		public string ReadLine() {
			StringBuilder sb = new StringBuilder();
			int i;
			while(true) {
				m_buffer.FillIfEmpty();
				i = m_buffer.ByteIndex(m_bNewline);

				if(i != -1)
					break;
				// When no newline is buffered, the whole buffer is appended and emptied, and the
				// loop refills it. The returned line keeps its newline, because i + 1 bytes are
				// taken.
				sb.Append(m_buffer.ExtractAsString(m_encASCII));
			}

			sb.Append(m_buffer.ExtractAsString(m_encASCII, i + 1));
			return sb.ToString();
		}

		public byte[] ReadData(int iLength) {
			byte[] rgb = new byte[iLength];

			int iSoFar = 0;
			while(iSoFar < iLength) {
				m_buffer.FillIfEmpty();
				// Each pass takes at most what is buffered. Bytes past iLength stay buffered for
				// the next read.
				int iToRead = Math.Min(iLength - iSoFar, m_buffer.Available);
				m_buffer.Extract(rgb, iSoFar, iToRead);
				iSoFar += iToRead;
			}

			return rgb;
		}

		public void WriteLine(string s) {
			// No newline is added here; callers put "\n" in the string themselves.
			WriteData(m_encASCII.GetBytes(s));
		}

		public void WriteData(byte[] rgb) {
			m_streamOut.Write(rgb, 0, rgb.Length);
			m_streamOut.Flush();
		}
	}
}
