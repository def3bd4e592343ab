/*
 * Compresses and decompresses byte arrays by calling compress and uncompress in the native
 * zlib1.dll through P/Invoke.
 */
using System;
using System.Runtime.InteropServices;
using Common.LanguageModeling;

namespace Common.LanguageModeling
{
	public class ZCompress 
	{
		private const int Z_OK = 0;

		// returns Z_OK on success
		[DllImport("zlib1.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.Cdecl)]
		private static extern int uncompress(byte[] dest, out uint destLen, byte[] source, uint sourceLen);

		// returns Z_OK on success
		//  unsigned char *dest,   uLongf *destLen, const unsigned char *source, uLong sourceLen 
		[DllImport("zlib1.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.Cdecl)]
		private static extern int compress(byte[] dest, out uint destLen, byte[] source, uint sourceLen);
		
		/// <summary>
		/// The output buffer is the input length plus 1% and 12 bytes: for 1000 input bytes,
		/// (int)(1010.5)+12 gives 1022. The result starts with outoffset zero bytes, followed by
		/// exactly comprLen compressed bytes.
		/// </summary>
		public static byte[] compressBytes(byte [] buf, int outoffset)
		{
			byte[] comprBuf = new byte[ (int)(0.5+buf.Length*1.01)+12];
			uint comprLen = (uint) comprBuf.Length;
			compress(comprBuf, out comprLen, buf, (uint)buf.Length);

			byte [] outbuf = new byte[comprLen+outoffset];
			Array.Copy(comprBuf, 0, outbuf, outoffset, (int)comprLen );
			return outbuf;
		}

		public static byte[] compressBytes(byte [] buf)
		{
			return compressBytes(buf,0);
		}
		
		[System.CLSCompliant(false)]
		public static uint uncompressBytesInto(byte [] buf, byte[] outbuf)
		{
			uint uTmpLen = (uint)outbuf.Length;
			int rc = uncompress(outbuf, out uTmpLen, buf, (uint)buf.Length);
			if (rc != Z_OK)
				throw new InvalidOperationException("zlib uncompress returned error code " + rc);
           
			return uTmpLen;
		}

		[System.CLSCompliant(false)]
			public static uint uncompressBytesInto(byte [] buf, uint uSourceLength, byte[] outbuf)
		{
			uint uTmpLen = (uint)outbuf.Length;
			int rc = uncompress(outbuf, out uTmpLen, buf, uSourceLength );
			if (rc != Z_OK)
				throw new InvalidOperationException("zlib uncompress returned error code " + rc);
           
			return uTmpLen;
		}
	}
}
