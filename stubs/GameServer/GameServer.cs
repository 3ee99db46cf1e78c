/*
 * Stand-in for the game server behind the gateway's status route, used by the launcher's tests and
 * local runs. Started as
 *   GameServer.exe <port> [--server <code> <load> <name>]... [--notice <text>]...
 * it listens on 127.0.0.1:<port> (a route of HomeTlsProfile, where TlsGateway --server connects),
 * prints the port once listening, and answers each connection as ServerStatusService expects: it
 * reads the gateway's 12-byte MVPROXY1 header and the request line "STATUS", writes one
 * "SERVER\t<code>\t<load>\t<name>" line per configured server and one "NOTICE\t<text>" line per
 * notice and "END", then waits for the launcher to close the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

public static class GameServerStandIn
{
    public static int Main(string[] args)
    {
        var answer = new StringBuilder();
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == "--server" && i + 3 < args.Length)
            {
                answer.Append("SERVER\t" + int.Parse(args[i + 1]) + "\t" + int.Parse(args[i + 2]) + "\t" + args[i + 3] + "\n");
                i += 3;
            }
            else if (args[i] == "--notice" && i + 1 < args.Length) answer.Append("NOTICE\t" + args[++i] + "\n");
            else { Console.Error.WriteLine("usage: GameServer <port> [--server <code> <load> <name>]... [--notice <text>]..."); return 2; }
        }
        byte[] reply = new UTF8Encoding(false).GetBytes(answer.Append("END\n").ToString());
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine(((IPEndPoint)listener.LocalEndpoint).Port);
        while (true)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                try
                {
                    client.ReceiveTimeout = 5000;
                    NetworkStream stream = client.GetStream();
                    byte[] header = new byte[12];
                    for (int n = 0, r; n < 12; n += r)
                        if ((r = stream.Read(header, n, 12 - n)) == 0) throw new EndOfStreamException();
                    if (Encoding.ASCII.GetString(header, 0, 8) != "MVPROXY1") continue;
                    var request = new List<byte>();
                    for (int b; (b = stream.ReadByte()) != '\n'; request.Add((byte)b))
                        if (b < 0 || request.Count > 64) throw new EndOfStreamException();
                    if (Encoding.ASCII.GetString(request.ToArray()) != "STATUS") continue;
                    stream.Write(reply, 0, reply.Length);
                    while (stream.Read(header, 0, header.Length) > 0) { }
                }
                catch (IOException) { }
            }
        }
    }
}
