/*
 * Asks the game server for its status through the gateway's TLS front. The launcher connects to
 * ServerHost on HomeTlsProfile.Port, accepts only the certificate TlsGateway.Pinned accepts, and
 * sends the gateway hello (ASCII "MVGT0001" and the route ServerPort as two big-endian bytes), as
 * the gateway's own client does. The gateway then relays to the game server, which reads its
 * MVPROXY1 header and the request line "STATUS", and answers with UTF-8 lines:
 *   SERVER<tab>code<tab>load<tab>name   one game server, load in percent
 *   NOTICE<tab>text                     one notice for the news list
 *   END                                 the answer is complete
 * Other lines are skipped. The launcher closes the connection after END, so the server side never
 * closes first. Any failure, an answer cut off before END, or no END within the time limit gives an
 * unreachable status carrying the error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;

namespace Elnolix.Launcher.Services
{
    public sealed class GameServerEntry
    {
        public int Code;
        public string Name;
        /// <summary>Load in percent, 0 to 100.</summary>
        public int Load;
    }

    public sealed class ServerStatus
    {
        public bool Reachable;
        /// <summary>Milliseconds the TCP connect to the gateway took.</summary>
        public int PingMs;
        public List<GameServerEntry> Servers = new List<GameServerEntry>();
        public List<string> Notices = new List<string>();
        public string Error;
    }

    public static class ServerStatusService
    {
        public static async Task<ServerStatus> QueryAsync(string host, int port, int timeoutMs)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    Task<ServerStatus> query = Query(client, host, port);
                    if (await Task.WhenAny(query, Task.Delay(timeoutMs)).ConfigureAwait(false) != query)
                    {
                        client.Close();
                        throw new TimeoutException("no status within " + timeoutMs + " ms");
                    }
                    return await query.ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                return new ServerStatus { Error = ex.Message };
            }
        }

        private static async Task<ServerStatus> Query(TcpClient client, string host, int port)
        {
            var watch = Stopwatch.StartNew();
            await client.ConnectAsync(host, HomeTlsProfile.Port).ConfigureAwait(false);
            var status = new ServerStatus { Reachable = true, PingMs = (int)watch.ElapsedMilliseconds };
            using (var tls = new SslStream(client.GetStream(), false, (s, cert, chain, errors) => TlsGateway.Pinned(cert)))
            {
                await tls.AuthenticateAsClientAsync("elnolix-main", null, SslProtocols.Tls12, false).ConfigureAwait(false);
                byte[] request = Encoding.ASCII.GetBytes("MVGT0001__STATUS\n");
                request[8] = (byte)(port >> 8);
                request[9] = (byte)port;
                await tls.WriteAsync(request, 0, request.Length).ConfigureAwait(false);
                using (var reader = new StreamReader(tls, new UTF8Encoding(false, true)))
                {
                    string line;
                    while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != "END")
                    {
                        if (line == null) throw new EndOfStreamException("status answer cut off");
                        string[] f = line.Split(new[] { '\t' }, 4);
                        if (f[0] == "SERVER" && f.Length == 4)
                            status.Servers.Add(new GameServerEntry
                            {
                                Code = int.Parse(f[1], CultureInfo.InvariantCulture),
                                Load = int.Parse(f[2], CultureInfo.InvariantCulture),
                                Name = f[3]
                            });
                        else if (f[0] == "NOTICE" && f.Length > 1)
                            status.Notices.Add(line.Substring(7));
                    }
                }
            }
            return status;
        }
    }
}
