// Stand-in for the language-model server that Common's NetworkLM connects to; it can't be had.
// It answers from an ARPA model (through Common's ArpaLM), on 127.0.0.1, speaking what NetworkLM sends:
//   LMServer.exe -lm <arpa file> [-vocab <file>] [-mode text|bin|batch] [-port <n>]
// -port gives the port (absent or 0: one the system picks); the first line written is "listening on
// 127.0.0.1:<port>". Each connection is a run of requests, all little-endian; the mode must be NetworkLM's:
//   text  (binipc off): int count, then count times (int length, UTF-16 chars) -> double probability
//   bin   (binipc on):  int count, then count word ids -> double natural log probability
//   batch (binipc and batchipc on): int length of the rest, then n-grams (int n, n word ids), or, zlib
//         compressed, int -(length of the n-grams), int length compressed, the compressed n-grams
//         -> a float natural log probability for each n-gram; past 16 n-grams they are sent compressed,
//         after their compressed length as a float.
// Word ids are the lines of the vocab file (-vocab), from 0; line 0 is <UNK>, and unknown ids are <UNK> too.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Common.LanguageModeling;

public static class LMServer
{
    static ArpaLM s_lm;
    static string[] s_vocab = new string[0];
    static string s_mode = "text";

    public static int Main(string[] args)
    {
        string lm = null, vocab = null;
        int port = 0;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "-lm": lm = args[i + 1]; break;
                case "-vocab": vocab = args[i + 1]; break;
                case "-mode": s_mode = args[i + 1]; break;
                case "-port": port = int.Parse(args[i + 1]); break;
                default: return Usage();
            }
        }
        if (lm == null || args.Length % 2 != 0 || (s_mode != "text" && s_mode != "bin" && s_mode != "batch")
            || (s_mode != "text" && vocab == null))
            return Usage();

        s_lm = new ArpaLM(lm);
        if (vocab != null)
            s_vocab = File.ReadAllLines(vocab);

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("listening on 127.0.0.1:{0}", ((IPEndPoint)listener.LocalEndpoint).Port);
        Console.Out.Flush();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static int Usage()
    {
        Console.Error.WriteLine("usage: LMServer.exe -lm <arpa file> [-vocab <file>] [-mode text|bin|batch] [-port <n>]");
        return 2;
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (Stream s = client.GetStream())
        {
            try
            {
                int first;
                while (TryReadInt(s, out first))
                {
                    byte[] reply;
                    if (s_mode == "text")
                    {
                        var words = new string[first];
                        for (int i = 0; i < first; i++)
                            words[i] = Encoding.Unicode.GetString(ReadBytes(s, 2 * ReadInt(s)));
                        reply = BitConverter.GetBytes(Math.Exp(Logprob(words)));
                    }
                    else if (s_mode == "bin")
                    {
                        reply = BitConverter.GetBytes(Logprob(ReadWords(new BinaryReader(new MemoryStream(ReadBytes(s, 4 * first))), first)));
                    }
                    else
                    {
                        byte[] ngrams = first >= 0 ? ReadBytes(s, first) : Inflate(ReadBytes(s, ReadInt(s)), -first);
                        reply = ScoreBatch(ngrams);
                    }
                    s.Write(reply, 0, reply.Length);
                    s.Flush();
                }
            }
            catch (IOException)
            {
            }
        }
    }

    static byte[] ScoreBatch(byte[] ngrams)
    {
        var r = new BinaryReader(new MemoryStream(ngrams));
        var scores = new MemoryStream();
        int count = 0;
        while (r.BaseStream.Position < ngrams.Length)
        {
            scores.Write(BitConverter.GetBytes((float)Logprob(ReadWords(r, r.ReadInt32()))), 0, 4);
            count++;
        }
        if (count <= 16)
            return scores.ToArray();
        byte[] z = Deflate(scores.ToArray());
        var reply = new MemoryStream();
        reply.Write(BitConverter.GetBytes((float)z.Length), 0, 4);
        reply.Write(z, 0, z.Length);
        return reply.ToArray();
    }

    static string[] ReadWords(BinaryReader r, int n)
    {
        var words = new string[n];
        for (int i = 0; i < n; i++)
        {
            int id = r.ReadInt32();
            words[i] = id > 0 && id < s_vocab.Length ? s_vocab[id] : "<UNK>";
        }
        return words;
    }

    static double Logprob(string[] words)
    {
        lock (s_lm)
            return s_lm.NGramLogprob(words);
    }

    // zlib (RFC 1950): a two-byte header, the deflated data, the Adler-32 of the data
    static byte[] Deflate(byte[] data)
    {
        var ms = new MemoryStream();
        ms.WriteByte(0x78);
        ms.WriteByte(0x9C);
        using (var d = new DeflateStream(ms, CompressionMode.Compress, true))
            d.Write(data, 0, data.Length);
        uint a = 1, b = 0;
        foreach (byte x in data)
        {
            a = (a + x) % 65521;
            b = (b + a) % 65521;
        }
        uint adler = (b << 16) | a;
        ms.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
        return ms.ToArray();
    }

    static byte[] Inflate(byte[] z, int length)
    {
        var data = new byte[length];
        using (var d = new DeflateStream(new MemoryStream(z, 2, z.Length - 2), CompressionMode.Decompress))
        {
            for (int got = 0, n; got < length; got += n)
                if ((n = d.Read(data, got, length - got)) <= 0)
                    throw new InvalidDataException("short compressed n-grams");
        }
        return data;
    }

    static bool TryReadInt(Stream s, out int i)
    {
        var rg = new byte[4];
        int got = 0, n;
        while (got < 4 && (n = s.Read(rg, got, 4 - got)) > 0)
            got += n;
        i = BitConverter.ToInt32(rg, 0);
        if (got > 0 && got < 4)
            throw new IOException("connection closed inside a request");
        return got == 4;
    }

    static int ReadInt(Stream s)
    {
        return BitConverter.ToInt32(ReadBytes(s, 4), 0);
    }

    static byte[] ReadBytes(Stream s, int n)
    {
        var rg = new byte[n];
        for (int got = 0, k; got < n; got += k)
            if ((k = s.Read(rg, got, n - got)) <= 0)
                throw new IOException("connection closed inside a request");
        return rg;
    }
}
