// Stand-in for the model server modelserver.exe that Common's Modelserver.ServeModel starts; it can't be had.
// It does what ServeModel waits for:
//   modelserver.exe -z <sync file> serve <mappingtable|mmkn|mmtcm|pdic> <model file>
// listens on 127.0.0.1 on a port the system picks, writes that port as the one line of the sync file, and
// serves until it is ended: each connection gets one line, "<keyword> <model file>", and is closed.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

public static class ModelServer
{
    public static int Main(string[] args)
    {
        if (args.Length != 5 || args[0] != "-z" || args[2] != "serve")
        {
            Console.Error.WriteLine("usage: modelserver.exe -z <sync file> serve <keyword> <model file>");
            return 2;
        }
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // written whole under another name first, so that the waiting side never reads half of it
        File.WriteAllText(args[1] + ".tmp", port + Environment.NewLine);
        File.Move(args[1] + ".tmp", args[1]);
        byte[] answer = Encoding.UTF8.GetBytes(args[3] + " " + args[4] + "\n");
        while (true)
        {
            using (TcpClient client = listener.AcceptTcpClient())
                client.GetStream().Write(answer, 0, answer.Length);
        }
    }
}
