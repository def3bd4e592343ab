using Common.IO;

namespace Common.Compression
{
	/// <summary>
	/// Reads bits from a SerializationBuffer
	/// </summary>
	public class BitStreamReader
	{
		private byte m_bCurByte;
		private byte m_bCurBit;		// index of the current bit within the current byte
		private SerializationBuffer m_sb;
		
		public BitStreamReader(SerializationBuffer sb)
		{
			m_sb = sb;
			m_bCurByte = 0;
			m_bCurBit = 0;
		}

		public bool NextBit()
		{
			if (0 == m_bCurBit) // if we've read our current byte...
			{
				m_bCurByte = m_sb.ReadByte();

				// Bits are returned most significant first; once the mask shifts past bit 0 it
				// becomes 0, so the next call loads a fresh byte.
				m_bCurBit = (byte) (1 << 7);
			}

			bool f = (0 != (m_bCurBit & m_bCurByte));
			m_bCurBit >>= 1;

			return f;
		}
	}
}
