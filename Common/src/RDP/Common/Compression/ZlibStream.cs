using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.IO.Compression;

namespace Common.Compression
{
   /// <summary>
   /// Compression stream to handle the zlib file format, which uses the 
   /// DEFLATE algorith within a larger framework that adds adler checking, 
   /// versioning, and a few other features. Details on ZLIB can be found at
   /// http://www.ietf.org/rfc/rfc1950.txt. 
   /// </summary>
   public class ZlibStream : System.IO.Compression.DeflateStream
   {
      protected System.IO.Compression.CompressionMode m_mode;
      protected System.IO.Stream m_stream;
      protected bool m_fLeaveOpen;

      #region constructors
      public ZlibStream(System.IO.Stream s, System.IO.Compression.CompressionMode mode) : this(s, mode, false) { }

      /// <summary>
      /// Adler-32 starts at 1, meaning s1=1 and s2=0.
      /// </summary>
      [CLSCompliant(false)]
      protected uint m_uAdler = 1;

      /// <summary>
      /// The base stream is always told to leave s open, so the Adler trailer can still be written
      /// after the base has flushed its last block. m_fLeaveOpen alone decides the final close.
      /// </summary>
      public ZlibStream(System.IO.Stream s, System.IO.Compression.CompressionMode mode, bool leaveOpen) :
         base(s, mode, true)
      {
         m_mode = mode;
         m_stream = s;
         m_fLeaveOpen = leaveOpen;
         switch (mode)
         {
            case System.IO.Compression.CompressionMode.Decompress:
               byte header1 = (byte)s.ReadByte();
               byte header2 = (byte)s.ReadByte();
               // (ref info on zlib headers
               // http://www.faqs.org/rfcs/rfc1950.html and http://snippets.dzone.com/posts/show/3679

               // per http://www.faqs.org/rfcs/rfc1950.html:
               // CM = Compression method
               // CINFO = Compression info
               int CM = header1 & 0x0f;
               if (CM != 8)
               {
                  throw new System.Exception("Unknown compression method " + CM + "; this decoder only implements DEFLATE");
               }
               uint headerNumber = (uint)header1 * 256 + (uint)header2;
               // The two header bytes, read as a big-endian number, must divide evenly by 31.
               if (headerNumber % 31 != 0)
               {
                  throw new System.Exception("Bad Zlib header -- lead bytes aren't a multiple of 31.");
               }
               // Bit 0x20 of the second byte is FDICT.
               if ((header2 & 0x20) != 0)
               {
                  throw new System.Exception("Unsupported Zlib feature in stream; stream requests dictionary, but we don't support them.");
               }
               break;
            case System.IO.Compression.CompressionMode.Compress:
               {
                  // 0x78 0x5E gives 120*256+94 = 30814 = 31*994, which passes the multiple-of-31
                  // check done when decompressing.
                  s.WriteByte(0x78);
                  s.WriteByte(0x5E);
               }
               break;
            default:
               throw new System.Exception("Unknown compression mode " + mode);
         }
      }
      #endregion

      public override IAsyncResult BeginWrite(byte[] array, int offset, int count, AsyncCallback asyncCallback, object asyncState)
      {
         throw new System.Exception("async not implemented.");
      }
      #region overridden methods
      [CLSCompliant(false)]
      public override void Write(byte[] array, int offset, int count)
      {
         // The checksum covers the uncompressed bytes, so it is updated before they are
         // compressed.
         m_uAdler = AdlerUpdate(array, offset, count, m_uAdler);
         base.Write(array, offset, count);
      }

      protected override void Dispose(bool disposing)
      {
         try
         {
            // first let the base class do its work.
            base.Dispose(disposing);
            // next, if we've written the Zlib stream, 
            // then we have to write the adler.
            if (m_mode == System.IO.Compression.CompressionMode.Compress && m_stream != null)
            {
               // This runs only after base.Dispose, so the four checksum bytes follow the final
               // DEFLATE data as zlib requires.
               WriteAdler();
            }
         }
         finally
         {
            try
            {
               // Close the underlying stream even if Flush throws.
               // Finally blocks are guaranteed to be executed.
               // Close will call Dispose(true), and we'll be able 
               // to clean up the underlying stream as needed.
               if (disposing && !m_fLeaveOpen && m_stream != null)
                  m_stream.Close();
            }
            finally
            {
               // Cleared so that a second Dispose neither writes the trailer again nor closes the
               // stream twice.
               m_stream = null;
            }
         }
      }
      #endregion
      #region utility methods

      /// <summary>
      /// Writes the 4-byte adler 32 to the Zlib stream. Adler is simply a checksum
      /// of the stream data. It is always written in Big endian byte order.
      /// </summary>
      private void WriteAdler()
      {
         byte[] adlerBytes = new byte[4];
         adlerBytes[0] = (byte)((m_uAdler >> 24) & 0xFF);
         adlerBytes[1] = (byte)((m_uAdler >> 16) & 0xFF);
         adlerBytes[2] = (byte)((m_uAdler >> 8) & 0xFF);
         adlerBytes[3] = (byte)(m_uAdler & 0xFF);
         m_stream.Write(adlerBytes, 0, 4);
      }

      [CLSCompliant(false)]
      protected uint AdlerUpdate(byte[] array, int offset, int count, uint adler)
      {
         uint s1 = adler & 0xFFFF;
         uint s2 = ((adler >> 16) & 0xFFFF);

         for (int i = 0; i < count; i++)
         {
            // Both sums stay below 65521 after each step, so the additions never overflow a uint.
            // Starting from 1, the byte 97 gives s1=98 and s2=98, so the result is 0x00620062.
            s1 = (s1 + array[i + offset]) % 65521;
            s2 = (s2 + s1) % 65521;
         }
         return (s2 << 16) + s1;
      }
      #endregion
   }
}
