/*
 * Scores n-grams by asking a language-model server over one TCP connection, which the constructor
 * opens and Dispose closes. Text mode sends each token as its length and characters, gets back an
 * 8-byte double probability and turns it into a log. Binary mode maps each word to the server's
 * integer ID from a vocabulary file, sends those IDs and takes the reply as a log probability.
 * Batch binary mode puts the payload size before each request and reads a 4-byte float back. Only
 * batch mode allows bulkLoad, which sends many n-grams in one message, compressed when there are
 * more than 16, and reads one float per n-gram. Every NGramLogprob and NGramProbability overload
 * ends in the string-collection NGramLogprob, which does the round trip.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.IO;
using System.Collections;
using Common.Text;

namespace Common.LanguageModeling
{
    public class NetworkLM : ILanguageModel, IDisposable
    {
        protected Common.Text.IVocab m_Vocab;
        protected TcpClient m_Client;
        private string m_ServerName;
        private int m_iPort;

        /// <summary>
        /// Binary mode sends server IDs instead of text. Batch mode puts a size before each request
        /// and gets a 4-byte float back; the constructor only allows it together with binary mode.
        /// </summary>
        private bool m_binipc;
        private bool m_batchipc;

        private string m_ContextId = "NetworkLM_CId";
        public string ContextId
        {
            get { return m_ContextId; }
            set { m_ContextId = value; }
        }

        /// <summary>
        /// Maps each word to the server's ID, which is its line index in the vocabulary file. It is
        /// loaded only in binary mode and is null otherwise, so ID lookups rely on binary mode
        /// being on.
        /// </summary>
        private Dictionary<string, int> m_LMVoc;
        /// <summary>
        /// Indexed by the caller's vocabulary ID, with the server ID as the value. GetVocabID(int)
        /// fills it in order from index 0.
        /// </summary>
        private List<int> m_liVocMappingCache;

        public LMTokenType LMTokenType { get; set; }

        protected int m_nOrder;

        /// <summary>
        /// Running totals that each request adds to.
        /// </summary>
        protected int m_iBytesWritten, m_iBytesRead;
        protected int m_iNGramsRequested, m_iNGramsRequestedBulk;

        public NetworkLM(int port, string sLMServer, int nOrder, IVocab v, bool binipc, bool batchipc, string lmfn)
        {
            // Text mode has no batch form, so this combination is rejected before any file is read
            // or socket opened.
            if (!binipc)
                if (batchipc)
                    throw new Exception("Batch text-mode protocol is not supported.");

            m_iPort = port;
            m_ServerName = sLMServer;
            m_Vocab = v;
            m_nOrder = nOrder;

            m_binipc = binipc;
            m_batchipc = batchipc;

            if (binipc)
                m_LMVoc = load_lm(lmfn);
            else
                m_LMVoc = null;

            m_liVocMappingCache = new List<int>();

            m_iBytesRead = m_iBytesWritten = 0;
            m_iNGramsRequested = m_iNGramsRequestedBulk = 0;

            // open socket
            try
            {
                m_Client = new System.Net.Sockets.TcpClient(m_ServerName, m_iPort);
                // NoDelay turns off Nagle's algorithm, so a small request goes out at once instead
                // of being held back while the client waits for its reply.
                m_Client.NoDelay = true;
                m_Client.SendBufferSize = 1;
            }
            catch (Exception e)
            {
                // Any connection failure is rethrown with the socket error kept as the inner
                // exception.
                throw new Exception("Could not initialize LMClient", e);
            }
        }

        public void FlushVocabMap()
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// Gives each line of the file the ID of its line number. The first line must be
        /// &lt;UNK&gt;, so ID 0 is the unknown word, which GetVocabID(string) falls back to. A
        /// repeated word makes Dictionary.Add throw, and an empty file gives an empty map.
        /// </summary>
        protected static Dictionary<string, int> load_lm(String fn)
        {
            Dictionary<string, int> d = new Dictionary<string, int>();

            int i = 0;
            using (TextReader r = new StreamReader(fn))
            {
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    if (i == 0)
                        if (line != "<UNK>")
                            throw new Exception("vocabulary " + fn + " is in invalid format - first word must be <UNK>");

                    d.Add(line, i++);
                }
            }

            return d;
        }

        public void Dispose()
        {
            m_Client.Close();
        }

        public string BeginBoundaryMarker { get { return "<s>"; } }
        public string EndBoundaryMarker { get { return "</s>"; } }

        /// <summary>
        /// These IDs come from the caller's vocabulary, not from the server's map.
        /// </summary>
        public int BeginBoundaryMarkerID { get { return m_Vocab[BeginBoundaryMarker]; } }
        public int EndBoundaryMarkerID { get { return m_Vocab[EndBoundaryMarker]; } }

        public int NGramOrder { get { return m_nOrder; } }

        /// <summary>
        /// The penalty is fixed by the server. Reading it always gives 1.0, and setting any other
        /// value throws.
        /// </summary>
        public double OOVPenalty
        {
            get
            {
                return 1.0;
            }
            set
            {
                if (value != 1.0)
                    throw new NotImplementedException("can't set OOV penalty on client side with remote LM -- try starting the LM server with different parameters.");
            }
        }

        public bool IsTokenOOV(string s)
        {
            throw new NotImplementedException();
        }

        public int LongestKnownContextSuffix(int[] rgi)
        {
            return LongestKnownContextSuffix(rgi, 0, rgi.Length);
        }

        /// <summary>
        /// Reports the whole context as known and leaves any back-off to the server.
        /// </summary>
        public int LongestKnownContextSuffix(int[] rgi, int iStart, int iLen)
        {
            return iLen;
        }

        public double NGramProbability(ICollection<string> isToks)
        {
            return Math.Exp(NGramLogprob(isToks));
        }

        public double NGramProbability(int[] iiToks)
        {
            return Math.Exp(NGramLogprob(iiToks));
        }

        public double NGramProbability(int[] iiToks, int iOffset, int iLength)
        {
            return Math.Exp(NGramLogprob(iiToks, iOffset, iLength));
        }

        public double NGramLogprob(int[] ngram)
        {
            return NGramLogprob(ngram, 0, ngram.Length);
        }

        /// <summary>
        /// Turns the IDs back into strings through Vocab, so this path uses the dictionary lookup
        /// in the string NGramLogprob and not the ID cache.
        /// </summary>
        public double NGramLogprob(int[] ngram, int iOffset, int iLength)
        {
            string[] s = new string[iLength];
            for (int i = 0; i < iLength; i++)
                s[i] = this.Vocab[ngram[iOffset + i]];

            return this.NGramLogprob(s);
        }

        /// <summary>
        /// The text-mode message is the token count, then each token's length and characters. The
        /// overload below differs only in taking its count from ICollection.Count.
        /// </summary>
        protected byte[] MarshalTokens(string[] tokens)
        {
            ByteBuffer bb = new ByteBuffer();

            bb.Append(tokens.Length);
            foreach(string s in tokens)
            {
                bb.Append(s.Length);
                bb.Append(s.ToCharArray());
            }

            return bb.GetBytes();
        }

        protected byte[] MarshalTokens(ICollection<string> tokens)
        {
            ByteBuffer bb = new ByteBuffer();

            bb.Append(tokens.Count);
            foreach (string s in tokens)
            {
                bb.Append(s.Length);
                bb.Append(s.ToCharArray());
            }

            return bb.GetBytes();
        }

        /// <summary>
        /// A word missing from the server vocabulary gets 0, the &lt;UNK&gt; ID.
        /// </summary>
        protected int GetVocabID(string s)
        {
            int i;
            if (m_LMVoc.TryGetValue(s, out i))
                return i;
            else
                return 0;
        }

        /// <summary>
        /// Fills the cache lazily up to the requested ID. For example, with 3 entries cached, a
        /// request for 5 adds entries for IDs 3, 4 and 5, each found by looking up the word in
        /// m_Vocab and then in the server map. A negative ID skips the loop, and the index then
        /// throws.
        /// </summary>
        protected int GetVocabID(int iOutsideID)
        {
            while (m_liVocMappingCache.Count <= iOutsideID)
                m_liVocMappingCache.Add(GetVocabID(m_Vocab[m_liVocMappingCache.Count]));
            return m_liVocMappingCache[iOutsideID];
        }

        public double NGramLogprob(ICollection<string> ngram)
        {
            byte[] rgb;

            if (!m_binipc)
            {
                rgb = MarshalTokens(ngram);
            }
            else
            {
                ByteBuffer bb = new ByteBuffer();

                // Keeps four bytes free at the front; after the IDs are appended, they get
                // bb.Length - 4, the size of the payload after them.
                if (m_batchipc)
                    bb.AppendSpace(4);

                bb.Append(ngram.Count);
                foreach (string s in ngram)
                {
                    bb.Append(GetVocabID(s));
                }

                if (m_batchipc)
                    bb.Write(0, bb.Length - 4);

                rgb = bb.GetBytes();
            }

            {
            var stream = m_Client.GetStream();

            stream.Write(rgb, 0, rgb.Length);
            stream.Flush();

            m_iBytesWritten += rgb.Length;

            // A batch reply is a 4-byte float and a non-batch reply an 8-byte double. recvAll
            // waits for exactly that many bytes.
            int cb = (m_batchipc ? 4 : 8);
            rgb = new byte[cb];
            recvAll(stream, rgb, cb, 0);
            m_iBytesRead += cb;

            m_iNGramsRequested++;


            double d = (m_batchipc ? BitConverter.ToSingle(rgb, 0) : BitConverter.ToDouble(rgb, 0));

            // Only the text protocol returns a plain probability, so only its reply is turned into
            // a log here; binary replies are used as they are.
            if (!m_binipc)
                d = Math.Log(d);

            return d;
            }
        }

        /// <summary>
        /// Keeps reading until exactly nbytes have landed at buf[off..]. Read returning 0 means the
        /// server closed the socket, so the loop throws instead of spinning.
        /// </summary>
        private static void recvAll(Stream s, byte[] buf, int nbytes, int off)
        {
            for (int recvd = 0; recvd != nbytes; )
            {
                int n = s.Read(buf, off + recvd, nbytes - recvd);
                if (n <= 0)
                    throw new EndOfStreamException("LM server closed the connection");
                recvd += n;
            }
        }

        /// <summary>
        /// Reads in chunks of at most 64 KiB into a growing stream, so a large length from the
        /// server does not allocate that much up front. A negative length throws, and zero returns
        /// an empty array.
        /// </summary>
        private static byte[] recvBytes(Stream s, int nbytes)
        {
            if (nbytes < 0)
                throw new InvalidDataException("LM server sent an invalid length");
            var ms = new MemoryStream();
            var buf = new byte[Math.Min(nbytes, 65536)];
            for (int recvd = 0; recvd < nbytes; )
            {
                int n = s.Read(buf, 0, Math.Min(buf.Length, nbytes - recvd));
                if (n <= 0)
                    throw new EndOfStreamException("LM server closed the connection");
                ms.Write(buf, 0, n);
                recvd += n;
            }
            return ms.ToArray();
        }

        public bool canBulk { get { return m_batchipc; } }

        /// <summary>
        /// Requires batch mode, which the constructor only allows with binary mode, so the server
        /// map is loaded. An empty list gives null probabilities without touching the network. A
        /// zero-length n-gram throws while the message is being built, so nothing is sent.
        /// </summary>
        [CLSCompliant(false)]
        public void bulkLoad(ICollection<string[]> ngramList, out double[] probs)
        {
            if (!m_batchipc)
                throw new Exception("ERROR: bulk does not make sense in non-batch IPC!");

            if (ngramList.Count == 0)
            {
                probs = null;
                return;
            }

            ByteBuffer bb = new ByteBuffer();

            // Lists of more than 16 n-grams are compressed. Shorter ones are sent plainly, behind
            // a 4-byte size.
            bool compress = ngramList.Count > 16;

            if(!compress)
                bb.AppendSpace(4);

            int cgrams = 0;
            foreach (var s in ngramList)
            {
                if (s.Length == 0)
                    throw new Exception("ERROR: asking for zero-length ngram");
                bb.Append(s.Length);
                cgrams++;
                for (int i = 0; i < s.Length; i++)
                {
                    bb.Append(GetVocabID(s[i]));
                }
            }

            {
            byte[] rgb;

            var stream = m_Client.GetStream();

            if (compress)
            {
                rgb = bb.GetBytes();
                // The first eight bytes of the compressed array are overwritten with the negative
                // uncompressed size and then the compressed size. The negative sign tells this
                // header apart from the positive size sent in plain form.
                var rguc = BitConverter.GetBytes(-rgb.Length);
                var rgcl = ZCompress.compressBytes(rgb, 8);
                for (int i = 0; i < rguc.Length; i++)
                    rgcl[i] = rguc[i];
                rguc = BitConverter.GetBytes(rgcl.Length - 8);
                for (int i = 0; i < rguc.Length; i++)
                    rgcl[i + 4] = rguc[i];

                stream.Write(rgcl, 0, rgcl.Length);

                m_iBytesWritten += rgcl.Length;
            }
            else
            {
                bb.Write(0, bb.Length - 4);
                rgb = bb.GetBytes();
                stream.Write(rgb, 0, rgb.Length);
                m_iBytesWritten += rgb.Length;
            }

            stream.Flush();

            probs = new double[cgrams];

            // The reply holds one 4-byte float per n-gram. For example, 3 n-grams expect 12 bytes.
            int cbExpected = 4*probs.Length;

            rgb = new byte[cbExpected];
            recvAll(stream, rgb, 4, 0);
            m_iBytesRead += 4;
            float fl = BitConverter.ToSingle(rgb, 0);
            // The first float decides the form of the reply. A value above 1 is taken as the byte
            // count of a compressed block, rounded to the nearest integer, whose uncompressed
            // content fills rgb. Otherwise it is already the first result, and the other
            // cbExpected - 4 bytes are read into rgb from offset 4. For example, with 3 n-grams,
            // -2.3 becomes probs[0] and 8 more bytes follow.
            if (fl > 1)
            {
                if (fl >= int.MaxValue)
                    throw new InvalidDataException("LM server sent an invalid length");
                var cbCompressed = (int)(fl + 0.5f);
                var rgzb = recvBytes(stream, cbCompressed);
                m_iBytesRead += cbCompressed;
                ZCompress.uncompressBytesInto(rgzb, rgb);

                probs[0] = BitConverter.ToSingle(rgb, 0);
            }
            else
            {
                probs[0] = fl;

                recvAll(stream, rgb, cbExpected - 4, 4);
                m_iBytesRead += cbExpected - 4;
            }

            // Both branches leave every result as a float at offset 4*i in rgb; each is widened to
            // double.
            for (int i = 1; i < probs.Length; i++)
            {
                var j = i * 4;
                probs[i] = BitConverter.ToSingle(rgb, j);
            }

            m_iNGramsRequested += probs.Length;
            m_iNGramsRequestedBulk += probs.Length;
            }
        }

        /// <summary>
        /// Same exchange as the string overload, but it maps the caller's IDs through the growing
        /// cache.
        /// </summary>
        [CLSCompliant(false)]
        public void bulkLoad(ICollection<int[]> ngramList, out double[] probs)
        {
            if (!m_batchipc)
                throw new Exception("ERROR: bulk does not make sense in non-batch IPC!");

            if (ngramList.Count == 0)
            {
                probs = null;
                return;
            }

            ByteBuffer bb = new ByteBuffer();

            bool compress = ngramList.Count > 16;

            if(!compress)
                bb.AppendSpace(4);

            int cgrams = 0;
            foreach(var s in ngramList)
            {
                if (s.Length == 0)
                    throw new Exception("ERROR: asking for zero-length ngram");
                bb.Append(s.Length);
                cgrams++;
                for (int i = 0; i < s.Length; i++)
                {
                    bb.Append(GetVocabID(s[i]));
                }
            }

            {
            byte[] rgb;

            var stream = m_Client.GetStream();

            if (compress)
            {
                rgb = bb.GetBytes();
                var rguc = BitConverter.GetBytes(-rgb.Length);
                var rgcl = ZCompress.compressBytes(rgb, 8);
                for (int i = 0; i < rguc.Length; i++)
                    rgcl[i] = rguc[i];
                rguc = BitConverter.GetBytes(rgcl.Length - 8);
                for (int i = 0; i < rguc.Length; i++)
                    rgcl[i + 4] = rguc[i];

                stream.Write(rgcl, 0, rgcl.Length);

                m_iBytesWritten += rgcl.Length;
            }
            else
            {
                bb.Write(0, bb.Length - 4);
                rgb = bb.GetBytes();
                stream.Write(rgb, 0, rgb.Length);
                m_iBytesWritten += rgb.Length;
            }

            stream.Flush();

            probs = new double[cgrams];

            int cbExpected = 4 * probs.Length;

            rgb = new byte[cbExpected];
            recvAll(stream, rgb, 4, 0);
            m_iBytesRead += 4;
            float fl = BitConverter.ToSingle(rgb, 0);
            if (fl > 1)
            {
                if (fl >= int.MaxValue)
                    throw new InvalidDataException("LM server sent an invalid length");
                var cbCompressed = (int)(fl + 0.5f);
                var rgzb = recvBytes(stream, cbCompressed);
                m_iBytesRead += cbCompressed;
                ZCompress.uncompressBytesInto(rgzb, rgb);

                probs[0] = BitConverter.ToSingle(rgb, 0);
            }
            else
            {
                probs[0] = fl;

                recvAll(stream, rgb, cbExpected - 4, 4);
                m_iBytesRead += cbExpected - 4;
            }

            for (int i = 1; i < probs.Length; i++)
            {
                var j = i * 4;
                probs[i] = BitConverter.ToSingle(rgb, j);
            }

            m_iNGramsRequested += probs.Length;
            m_iNGramsRequestedBulk += probs.Length;
            }
        }

        public IVocab Vocab { get { return m_Vocab; } }
        
        /// <summary>
        /// Leaves the vocabulary mapping cache untouched.
        /// </summary>
        public void FlushCache() { }


        public string DebugString { get; set; }




    }
}
