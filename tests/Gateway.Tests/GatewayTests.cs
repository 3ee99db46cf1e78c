/*
 * End-to-end tests of the TLS gateway. TlsGateway.exe runs under Mono as users start it:
 * once in server mode on HomeTlsProfile.Port with the test PFX (tests/gateway.pfx, DPAPI-protected for
 * the current user into a temp file), and per test in client mode, fed its request line on standard
 * input. A TcpListener on 127.0.0.1 at the first route plays the service behind the gateway.
 * Built with -p:TlsProfile=tests/HomeTlsProfile.cs. The server port is fixed, so tests run one at a time,
 * and the local side closes first: the server's listener has no SO_REUSEADDR under Mono, so a connection
 * that the server closed first (TIME_WAIT on the server port) would keep a rerun from binding for a minute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class GatewayTests : IClassFixture<GatewayTests.Server>, IDisposable
{
    /// <summary>The gateway in server mode and the upstream listener, started once for the class.</summary>
    public sealed class Server : IDisposable
    {
        public readonly TcpListener Upstream = new TcpListener(IPAddress.Loopback, HomeTlsProfile.Routes[0]);
        private readonly string pfx = Path.GetTempFileName();
        private Process process;
        public Server()
        {
            try
            {
                Upstream.Start();
                byte[] raw = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gateway.pfx"));
                File.WriteAllBytes(pfx, ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser));
                process = Launch("--server \"" + pfx + "\" " + HomeTlsProfile.Port);
                for (Stopwatch w = Stopwatch.StartNew(); ; Thread.Sleep(100))
                {
                    Assert.False(process.HasExited, "server ended");
                    try { using (new TcpClient("127.0.0.1", HomeTlsProfile.Port)) return; }
                    catch (SocketException) { Assert.True(w.ElapsedMilliseconds < 10000, "server not listening"); }
                }
            }
            catch { Dispose(); throw; }
        }
        public void Dispose() { if (process != null) Kill(process); Upstream.Stop(); File.Delete(pfx); }
    }

    private readonly Server server;
    private readonly List<Process> started = new List<Process>();
    public GatewayTests(Server server) { this.server = server; }
    public void Dispose() { started.ForEach(Kill); }

    private static Process Launch(string args)
    {
        return Process.Start(new ProcessStartInfo("mono", "\"" + typeof(TlsGateway).Assembly.Location + "\" " + args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
    }
    private static void Kill(Process p)
    {
        try { if (!p.HasExited) p.Kill(); } catch (InvalidOperationException) { }
        p.Dispose();
    }
    private Process Start(string args) { Process p = Launch(args); started.Add(p); return p; }
    /// <summary>Starts the gateway in client mode and gives it the request line for 127.0.0.1.</summary>
    private Process Client(int route, byte[] token)
    {
        Process p = Start("--client");
        p.StandardInput.WriteLine("127.0.0.1|" + route + "|" + HomeTlsProfile.CertificateSha256 + "|" + Convert.ToBase64String(token) + "|" + Process.GetCurrentProcess().Id);
        p.StandardInput.Close();
        return p;
    }
    private static int Port(Process client)
    {
        Task<string> line = client.StandardOutput.ReadLineAsync();
        Assert.True(line.Wait(10000), "no port printed");
        return int.Parse(line.Result);
    }
    private static void Exited(Process p, int code) { Assert.True(p.WaitForExit(10000), "still running"); Assert.Equal(code, p.ExitCode); }
    private static byte[] Random(int n) { byte[] b = new byte[n]; using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }
    private static byte[] Read(NetworkStream s, int n)
    {
        byte[] b = new byte[n];
        s.ReadTimeout = 10000;
        for (int pos = 0, r; pos < n; pos += r) Assert.NotEqual(0, r = s.Read(b, pos, n - pos));
        return b;
    }

    [Fact]
    public void RelaysLocalClientThroughServerToRoute()
    {
        byte[] token = Random(32), ping = Encoding.ASCII.GetBytes("ping"), pong = Encoding.ASCII.GetBytes("pong");
        Process client = Client(HomeTlsProfile.Routes[0], token);
        using (TcpClient local = new TcpClient("127.0.0.1", Port(client)))
        {
            local.GetStream().Write(token, 0, token.Length);
            local.GetStream().Write(ping, 0, ping.Length);
            Assert.True(server.Upstream.Server.Poll(10000000, SelectMode.SelectRead), "upstream not reached");
            using (TcpClient upstream = server.Upstream.AcceptTcpClient())
            {
                Assert.Equal(Encoding.ASCII.GetBytes("MVPROXY1\u007f\0\0\u0001ping"), Read(upstream.GetStream(), 16));
                upstream.GetStream().Write(pong, 0, pong.Length);
                Assert.Equal(pong, Read(local.GetStream(), 4));
                local.Close();
                Assert.Equal(0, upstream.GetStream().Read(new byte[1], 0, 1));
            }
        }
        Exited(client, 0);
    }

    [Fact]
    public void RefusesWrongTokenUnknownRouteAndBadArguments()
    {
        Process client = Client(HomeTlsProfile.Routes[0], Random(32));
        using (TcpClient local = new TcpClient("127.0.0.1", Port(client)))
        {
            local.GetStream().Write(Random(32), 0, 32);
            Exited(client, 1);
        }
        Assert.False(server.Upstream.Pending());
        Exited(Client(1, Random(32)), 1);
        Exited(Start("--bogus"), 1);
        Exited(Start("--server"), 1);
    }
}
