/*
 * Bridges a local TCP connection through a pinned TLS link to a loopback service on the far end,
 * running as either end depending on its arguments. In client mode it reads connection parameters
 * from standard input and opens a one-shot loopback listener. Whoever connects must send a 32-byte
 * token, after which it opens a TLS 1.2 connection and sends a route header. In server mode it
 * accepts TLS connections, caps them per source address and overall, and checks the route header.
 * It then connects to that route's loopback port after writing a header carrying the caller's IPv4
 * address. Both ends finish in Relay, which pumps bytes both ways until either side stops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public static class TlsGateway
{
    /// <summary>
    /// Eight-byte marker that opens the route header sent over TLS; the route number follows as two
    /// bytes.
    /// </summary>
    private static readonly byte[] Hello = Encoding.ASCII.GetBytes("MVGT0001");
    /// <summary>
    /// Eight-byte marker the server writes to the loopback service, followed by the four bytes of
    /// the caller's IPv4 address.
    /// </summary>
    private static readonly byte[] Proxy = Encoding.ASCII.GetBytes("MVPROXY1");
    /// <summary>
    /// Open-session count for each source address, guarded by IpGate together with the Sessions
    /// check in Reserve.
    /// </summary>
    private static readonly Dictionary<string, int> PerIp = new Dictionary<string, int>();
    private static readonly object IpGate = new object();
    private static readonly SemaphoreSlim Sessions = new SemaphoreSlim(512);
    /// <summary>
    /// Refuses when the address already holds 16 sessions or no global slot is free; Wait(0) never
    /// blocks, and the count rises only after a slot is taken, so the two limits stay in step.
    /// </summary>
    private static bool Reserve(string ip) { lock (IpGate) { int n; PerIp.TryGetValue(ip, out n); if (n >= 16 || !Sessions.Wait(0)) return false; PerIp[ip] = n + 1; return true; } }
    /// <summary>
    /// Must pair with a successful Reserve; the entry is removed at zero so the dictionary holds
    /// only addresses with live sessions.
    /// </summary>
    private static void Release(string ip) { lock (IpGate) { int n = PerIp[ip] - 1; if (n == 0) PerIp.Remove(ip); else PerIp[ip] = n; } Sessions.Release(); }
    public static int Main(string[] args)
    {
        try
        {
            // Any other argument shape throws, so the process exits with code 1.
            if (args.Length == 1 && args[0] == "--client") Client().GetAwaiter().GetResult();
            else if (args.Length == 3 && args[0] == "--server") Server(args[1], int.Parse(args[2])).GetAwaiter().GetResult();
            else throw new InvalidDataException("Mode");
            return 0;
        }
        catch (Exception e) { GC.KeepAlive(e); return 1; }
    }
    private static bool Equal(byte[] a, byte[] b)
    {
        // Starts nonzero when lengths differ, so arrays of 8 and 10 bytes never match; the loop
        // then checks all shared bytes without an early exit.
        int n = a.Length ^ b.Length;
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++) n |= a[i] ^ b[i];
        return n == 0;
    }
    private static async Task<byte[]> Read(Stream s, int n, CancellationToken ct)
    {
        byte[] b = new byte[n]; int pos = 0;
        // ReadAsync may return fewer bytes than asked, so this loops until exactly n bytes arrive;
        // a zero read means the peer closed first.
        while (pos < n)
        {
            int r = await s.ReadAsync(b, pos, n - pos, ct).ConfigureAwait(false);
            if (r == 0) throw new EndOfStreamException();
            pos += r;
        }
        return b;
    }
    private static async Task Timed(Task task, int ms, Action close)
    {
        // On timeout the close action runs to abort the pending operation, then the caller sees a
        // TimeoutException.
        if (await Task.WhenAny(task, Task.Delay(ms)).ConfigureAwait(false) != task) { close(); throw new TimeoutException(); }
        await task.ConfigureAwait(false);
    }
    private static async Task Relay(Stream a, Stream b, Action close)
    {
        // Both copy directions start at once with 64 KiB buffers.
        Task t1 = a.CopyToAsync(b, 65536), t2 = b.CopyToAsync(a, 65536);
        // As soon as one direction ends, closing both connections forces the other copy to stop.
        try { await Task.WhenAny(t1, t2).ConfigureAwait(false); } finally { close(); }
        // Errors from the copy cut short by that close are expected and ignored.
        try { await Task.WhenAll(t1, t2).ConfigureAwait(false); } catch (IOException) { } catch (ObjectDisposedException) { } catch (SocketException) { }
    }
    private static async Task Client()
    {
        // Expects one line of five pipe-separated fields: IPv4 address, route, certificate hash,
        // base64 token and parent process id.
        string line = Console.ReadLine();
        if (line == null || line.Length > 1024) throw new InvalidDataException();
        string[] f = line.Split('|');
        IPAddress remote;
        if (f.Length != 5 || !IPAddress.TryParse(f[0], out remote) || remote.AddressFamily != AddressFamily.InterNetwork) throw new InvalidDataException();
        int route = int.Parse(f[1]);
        // The hash field must equal the pinned value exactly, and the route must be one of the
        // permitted ones.
        if (!HomeTlsProfile.Routes.Contains(route) || f[2] != HomeTlsProfile.CertificateSha256) throw new AuthenticationException();
        byte[] token = Convert.FromBase64String(f[3]); if (token.Length != 32) throw new AuthenticationException();
        // Throws if no process has that id, ending the client before it listens.
        int pid = int.Parse(f[4]); using (Process parent = Process.GetProcessById(pid)) {
        using (CancellationTokenSource cancel = new CancellationTokenSource())
        {
            // Port 0 lets the system pick a free port; the chosen number is printed to standard
            // output for the parent to read.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Server.ExclusiveAddressUse = true;
            // Backlog 1 because only one local connection is ever accepted.
            listener.Start(1); Console.WriteLine(((IPEndPoint)listener.LocalEndpoint).Port); Console.Out.Flush();
            // Polls the parent every 500 ms; once it exits, cancellation closes the sockets
            // through the registration below, and stopping the listener aborts a pending accept.
            Task monitor = Task.Run(async () => { while (!cancel.IsCancellationRequested) { if (parent.HasExited) { cancel.Cancel(); listener.Stop(); return; } await Task.Delay(500).ConfigureAwait(false); } });
            try
            {
                // The local peer has 10 seconds to connect.
                Task<TcpClient> accept = listener.AcceptTcpClientAsync(); await Timed(accept, 10000, delegate { listener.Stop(); }).ConfigureAwait(false); using (TcpClient local = await accept.ConfigureAwait(false)) using (TcpClient remoteClient = new TcpClient(AddressFamily.InterNetwork))
                {
                    local.NoDelay = remoteClient.NoDelay = true;
                    Action close = delegate { local.Close(); remoteClient.Close(); };
                    using (cancel.Token.Register(close))
                    {
                        // The local peer must send the 32-byte token within 10 seconds, before any
                        // remote connection is made.
                        byte[] ch; using (CancellationTokenSource timeout = new CancellationTokenSource(10000)) { ch = await Read(local.GetStream(), 32, timeout.Token).ConfigureAwait(false); } if (!Equal(token, ch)) throw new AuthenticationException();
                        // Both token copies are wiped once compared.
                        Array.Clear(ch, 0, ch.Length); Array.Clear(token, 0, token.Length);
                        await Timed(remoteClient.ConnectAsync(remote, HomeTlsProfile.Port), 10000, close).ConfigureAwait(false);
                        // Chain and name errors are ignored; acceptance rests only on Pinned.
                        using (SslStream tls = new SslStream(remoteClient.GetStream(), false, delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) { return Pinned(cert); })) {
                            // Fixed to TLS 1.2 without revocation checks, and also rejects
                            // sessions reporting under 128-bit cipher strength.
                            await Timed(tls.AuthenticateAsClientAsync("elnolix-main", null, SslProtocols.Tls12, false), 10000, close).ConfigureAwait(false); if (!tls.IsAuthenticated || !tls.IsEncrypted || tls.CipherStrength < 128) throw new AuthenticationException();
                            // The route is written big-endian: 55901 is 0xDA5D, giving bytes 0xDA
                            // then 0x5D.
                            byte[] hello = new byte[10]; Buffer.BlockCopy(Hello, 0, hello, 0, 8); hello[8] = (byte)(route >> 8); hello[9] = (byte)route;
                            await tls.WriteAsync(hello, 0, hello.Length).ConfigureAwait(false);
                            await Relay(local.GetStream(), tls, close).ConfigureAwait(false);
                        }
                    }
                }
            }
            finally { cancel.Cancel(); listener.Stop(); await monitor.ConfigureAwait(false); }
        }
        } }
    /// <summary>
    /// Hashes the DER bytes with SHA-256 and formats them as uppercase hex without dashes to match
    /// the constant. It also requires the current UTC time to fall inside the validity period.
    /// </summary>
    public static bool Pinned(X509Certificate cert)
    {
        if (cert == null) return false;
        using (X509Certificate2 x = new X509Certificate2(cert)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(x.RawData)).Replace("-", "") == HomeTlsProfile.CertificateSha256 && DateTime.UtcNow >= x.NotBefore.ToUniversalTime() && DateTime.UtcNow < x.NotAfter.ToUniversalTime();
    }
    private static async Task Server(string privatePfx, int listenPort)
    {
        X509Certificate2 cert;
        {
            // The PFX file is stored encrypted with DPAPI for the current user, so only that
            // account can decrypt it.
            byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(privatePfx), null, DataProtectionScope.CurrentUser);
            // The decrypted bytes are cleared whether or not loading succeeds.
            try { cert = new X509Certificate2(raw, (string)null, X509KeyStorageFlags.UserKeySet); }
            finally { Array.Clear(raw, 0, raw.Length); }
        }
        using (cert)
        {
            // The server refuses to start unless its own certificate is the pinned one and carries
            // a private key.
            if (!Pinned(cert) || !cert.HasPrivateKey) throw new AuthenticationException();
            // Listens on every interface with a backlog of 128.
            TcpListener listener = new TcpListener(IPAddress.Any, listenPort);
            listener.Server.ExclusiveAddressUse = true;
            listener.Start(128);
            while (true)
            {
                TcpClient accepted = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                string sourceIp = ((IPEndPoint)accepted.Client.RemoteEndPoint).Address.ToString();
                // Over-limit connections are closed at once, before any TLS handshake.
                if (!Reserve(sourceIp)) { accepted.Close(); continue; }
                // Not awaited, so the loop keeps accepting; the continuation returns the reserved
                // slot on any outcome and reads the exception so it is observed.
                Serve(accepted, cert).ContinueWith(delegate(Task t) { Release(sourceIp); if (t.IsFaulted) GC.KeepAlive(t.Exception); }, TaskScheduler.Default);
            }
        }
    }
    private static async Task Serve(TcpClient remote, X509Certificate2 cert)
    {
        using (remote)
        using (TcpClient upstream = new TcpClient(AddressFamily.InterNetwork))
        {
            remote.NoDelay = upstream.NoDelay = true;
            Action close = delegate { remote.Close(); upstream.Close(); };
            using (SslStream tls = new SslStream(remote.GetStream(), false))
            {
                // No client certificate is requested; the client proves itself only through the
                // route header.
                await Timed(tls.AuthenticateAsServerAsync(cert, false, SslProtocols.Tls12, false), 10000, close).ConfigureAwait(false);
                byte[] hello;
                using (CancellationTokenSource timeout = new CancellationTokenSource(10000)) { hello = await Read(tls, 10, timeout.Token).ConfigureAwait(false); }
                // Only the first eight bytes are compared with the marker; the last two hold the
                // route.
                if (!Equal(hello.Take(8).ToArray(), Hello)) throw new AuthenticationException();
                // Reverses the client's big-endian encoding, so 0xDA, 0x5D yields 55901.
                int route = (hello[8] << 8) | hello[9];
                if (!HomeTlsProfile.Routes.Contains(route)) throw new AuthenticationException();
                // The connection to the loopback route port gets 5 seconds.
                await Timed(upstream.ConnectAsync(IPAddress.Loopback, route), 5000, close).ConfigureAwait(false);
                // MapToIPv4 yields four address bytes whether the socket reports an IPv4 or an
                // IPv4-mapped IPv6 address.
                byte[] proxy = new byte[12]; Buffer.BlockCopy(Proxy, 0, proxy, 0, 8); Buffer.BlockCopy(((IPEndPoint)remote.Client.RemoteEndPoint).Address.MapToIPv4().GetAddressBytes(), 0, proxy, 8, 4);
                await upstream.GetStream().WriteAsync(proxy, 0, proxy.Length).ConfigureAwait(false);
                await Relay(tls, upstream.GetStream(), close).ConfigureAwait(false);
            }
        }
    }
}
