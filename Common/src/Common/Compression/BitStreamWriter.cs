/*
 * Packs bits most-significant first into bytes and writes each completed byte to the
 * SerializationBuffer. A partial last byte is written only by Flush or Dispose, with its unused
 * low bits left zero, so the writer must be flushed before the buffer is read.
 */
using System;

using Common.IO;
using Common.Collections;

namespace Common.Compression
{
	/// <summary>
	/// Writes bits to a SerializationBuffer
	/// </summary>
	public class BitStreamWriter : IDisposable
	{
		private byte m_bCur;
		private byte m_bCurBit;			// index of the current bit within the current byte
		private SerializationBuffer m_sb;
		
		public BitStreamWriter(SerializationBuffer sb)
		{
			m_bCur = 0;
			m_bCurBit = 128;
			m_sb = sb;
		}

		public void AddBit(bool f)
		{
			if (f)
				m_bCur |= m_bCurBit;

			m_bCurBit >>= 1;

			if (m_bCurBit == 0)
			{
				m_sb.WriteByte(m_bCur);
				m_bCur = 0;
				m_bCurBit = 128;
			}
		}

		public void Flush()
		{
			if (m_bCurBit != 128)
			{
				m_sb.WriteByte(m_bCur);
				m_bCur = 0;
				m_bCurBit = 128;
			}
		}

		public void AddBitmask(Bitmask b, int iLength)
		{
			for (int i = 0; i < iLength; i++)
				AddBit(b[i]);
		}

		#region IDisposable Members

		public void Dispose()
		{
			Flush();
		}

		#endregion
	}
}
