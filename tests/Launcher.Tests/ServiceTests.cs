/*
 * One test per launcher job that runs here without WPF or Windows-only paths: the server status
 * through a real TlsGateway server (test profile) to the game server stand-in, the news feed served
 * on 127.0.0.1 and its cache, the game start, the Defender exclusion through the powershell
 * stand-in, and the settings file with the Launcher.bmd fallback. Stand-ins come from stubs/ and
 * are copied next to the tests. The gateway port is fixed, so tests run one at a time.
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
using Elnolix.Launcher.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets its own temp folder and records the processes it starts and the environment
/// variables it changes, so Dispose can undo all three after a pass or a failure.
/// </summary>
public sealed class ServiceTests : IDisposable
{
    private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    private readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly List<Process> started = new List<Process>();
    /// <summary>
    /// Maps each variable name to its value before the test; null means the variable was unset, and
    /// restoring null removes it again.
    /// </summary>
    private readonly Dictionary<string, string> environment = new Dictionary<string, string>();

    public void Dispose()
    {
        foreach (Process p in started)
        {
            // A process that exits between the check and Kill throws InvalidOperationException,
            // which is ignored.
            try { if (!p.HasExited) p.Kill(); } catch (InvalidOperationException) { }
            p.Dispose();
        }
        // Processes are ended before the folder is deleted, so none of them is still using files
        // in temp.
        foreach (var e in environment) Environment.SetEnvironmentVariable(e.Key, e.Value);
        Directory.Delete(temp, true);
    }

    /// <summary>Sets a variable for this test; Dispose puts the old value back.</summary>
    private void Set(string name, string value)
    {
        // Only the first Set of a name records the original, so setting the same name twice still
        // restores the value from before the test.
        if (!environment.ContainsKey(name)) environment[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    private Process Mono(string exe, string args)
    {
        Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Here, exe) + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true });
        started.Add(p);
        return p;
    }

    [Fact]
    public async Task StatusComesFromTheGameServerThroughTheGateway()
    {
        // This is a route of the test profile, so the gateway forwards to it.
        int route = HomeTlsProfile.Routes[2];
        Process game = Mono("GameServer.exe", route + " --server 1 64 \"Gold (PvP)\" --server 0 37 Main --notice \"Maintenance at 10:00\"");
        Assert.Equal(route.ToString(), game.StandardOutput.ReadLine());
        string pfx = Path.Combine(temp, "gateway.dpapi");
        File.WriteAllBytes(pfx, ProtectedData.Protect(File.ReadAllBytes(Path.Combine(Here, "gateway.pfx")), null, DataProtectionScope.CurrentUser));
        Process gateway = Mono("TlsGateway.exe", "--server \"" + pfx + "\" " + HomeTlsProfile.Port);
        ServerStatus status;
        var wait = Stopwatch.StartNew();
        // The gateway needs time to start listening, so the query is retried every 200 ms for up
        // to 10 s, each attempt with a 4000 ms timeout. The loop stops at the first reachable
        // answer.
        while (!(status = await ServerStatusService.QueryAsync("127.0.0.1", route, 4000)).Reachable && wait.ElapsedMilliseconds < 10000)
            await Task.Delay(200);

        Assert.True(status.Reachable, status.Error);
        Assert.InRange(status.PingMs, 0, 4000);
        // The order follows the --server arguments, and a name with spaces and parentheses comes
        // through the tab-separated line intact.
        Assert.Equal(new[] { "1 64 Gold (PvP)", "0 37 Main" }, status.Servers.ConvertAll(s => s.Code + " " + s.Load + " " + s.Name));
        Assert.Equal(new[] { "Maintenance at 10:00" }, status.Notices);

        gateway.Kill();
        gateway.WaitForExit();
        // With the gateway gone, QueryAsync still returns normally and reports the failure in
        // Reachable and Error.
        status = await ServerStatusService.QueryAsync("127.0.0.1", route, 2000);
        Assert.False(status.Reachable);
        Assert.NotNull(status.Error);
    }

    [Fact]
    public async Task NewsFeedIsFetchedInTheLanguageAndCached()
    {
        // Points the user data folder at temp, so the cache that LoadCached reads is per test.
        Set("XDG_DATA_HOME", temp);
        // Binding to port 0 borrows a free port, which is released at once so the HttpListener can
        // take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string url = LauncherLanguage.NewsUrl("http://127.0.0.1:" + port + "/launcher-news.php", null, "en");
            Task<List<NewsEntry>> fetch = NewsService.FetchAsync(url, "en", CancellationToken.None);
            // FetchAsync is already running, so this await gets its request while the fetch waits
            // for the response.
            HttpListenerContext request = await listener.GetContextAsync();
            Assert.Equal("en", request.Request.QueryString["lang"]);
            byte[] feed = Encoding.UTF8.GetBytes("<rss version=\"2.0\"><channel><item><title>Season</title><description>New maps</description>" +
                "<link>https://elnolix.by/news/1</link><pubDate>Tue, 06 Jan 2026 10:00:00 GMT</pubDate></item></channel></rss>");
            request.Response.OutputStream.Write(feed, 0, feed.Length);
            request.Response.Close();
            Assert.Equal("Season|New maps|https://elnolix.by/news/1|2026-01-06", Describe(await fetch));
        }
        // The listener is closed by now, so this entry can only come from the cache, which is kept
        // per language; "ru" has none.
        Assert.Equal("Season|New maps|https://elnolix.by/news/1|2026-01-06", Describe(NewsService.LoadCached("en")));
        Assert.Null(NewsService.LoadCached("ru"));
    }

    private static string Describe(List<NewsEntry> items)
    {
        Assert.Single(items);
        // Date is nullable; a feed item without a date would leave the last field empty.
        return items[0].Title + "|" + items[0].Summary + "|" + items[0].Link + "|" + items[0].Date?.ToString("yyyy-MM-dd");
    }

    [Fact]
    public async Task GameThatEndsAtOnceGivesItsExitCode()
    {
        string settings = Path.Combine(temp, "none.config");
        // With no settings file and no executable, the default client path, Main.exe in the
        // folder, is missing.
        Assert.Equal(LaunchOutcome.ExeMissing, (await GameProcess.StartAsync(LauncherConfig.Load(temp, settings))).Outcome);
        File.Copy(Path.Combine(Here, "Main.exe"), Path.Combine(temp, "Main.exe"));
        Set("ELNOLIX_GAME_EXIT", "7");
        LaunchResult result = await GameProcess.StartAsync(LauncherConfig.Load(temp, settings));
        Assert.Equal(LaunchOutcome.ExitedImmediately, result.Outcome);
        Assert.Equal(7, result.ExitCode);
    }

    [Fact]
    public async Task DefenderExclusionNamesTheFolder()
    {
        string log = Path.Combine(temp, "exclusions.txt"), folder = Path.Combine(temp, "Game's folder");
        Set("PATH", Here + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Set("ELNOLIX_DEFENDER_LOG", log);
        Assert.Equal(DefenderResult.Added, await DefenderHelper.AddExclusionAsync(folder));
        Assert.Equal(folder + "\n", File.ReadAllText(log));
    }

    [Fact]
    public void SettingsFileComesFirstAndLauncherBmdFillsTheRest()
    {
        string settings = Path.Combine(temp, "Launcher.exe.config");
        File.WriteAllText(settings, "<configuration><appSettings><add key=\"UpdateUrl\" value=\"http://127.0.0.1/files\" />" +
            "<add key=\"ServerHost\" value=\"127.0.0.1\" /><add key=\"NewsRssUrl\" value=\" \" /><add key=\"Tags\" value=\"PvP; x100 ;\" />" +
            "<add key=\"AfterLaunch\" value=\"KEEP\" /><add key=\"LaunchDate\" value=\"2026-01-10T18:00:00+03:00\" /></appSettings></configuration>");
        Directory.CreateDirectory(Path.Combine(temp, "Data", "Local"));
        // Launcher.bmd lines: feed, server address, (unused), port, executable; encrypted as LegacyLauncherConfig reads it.
        byte[] plain = Encoding.UTF8.GetBytes("http://127.0.0.1/rss\r\nlocalhost\r\n-\r\n55901\r\nGame.exe");
        using (var derive = new PasswordDeriveBytes("YOUR_PASSPHRASE", null))
        using (var algo = new RijndaelManaged { Mode = CipherMode.CBC })
        using (var encryptor = algo.CreateEncryptor(derive.GetBytes(32), Encoding.ASCII.GetBytes("YOUR_INIT_VECTOR")))
            File.WriteAllText(Path.Combine(temp, "Data", "Local", "Launcher.bmd"), Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length)));

        LauncherConfig cfg = LauncherConfig.Load(temp, settings);
        // A trailing slash is added to UpdateUrl.
        Assert.Equal("http://127.0.0.1/files/", cfg.UpdateUrl);
        // The settings value wins over "localhost" from Launcher.bmd.
        Assert.Equal("127.0.0.1", cfg.ServerHost);
        // A blank NewsRssUrl counts as unset, so the feed from Launcher.bmd fills it.
        Assert.Equal("http://127.0.0.1/rss", cfg.NewsRssUrl);
        Assert.Equal(55901, cfg.ServerPort);
        // The executable named in Launcher.bmd is resolved against the game folder.
        Assert.Equal(Path.Combine(temp, "Game.exe"), cfg.GameExePath);
        // Tags are split on ';' and trimmed, and empty items are dropped.
        Assert.Equal(new[] { "PvP", "x100" }, cfg.Tags);
        Assert.Empty(cfg.UpdateIgnore);
        // AfterLaunch matches in any case.
        Assert.Equal(AfterLaunchAction.Keep, cfg.AfterLaunch);
        Assert.Equal(new DateTimeOffset(2026, 1, 10, 18, 0, 0, TimeSpan.FromHours(3)), cfg.LaunchDate);
        // These keys are in neither source, so they show the built-in defaults: a 30-second
        // refresh, both flags on, and UTC+3 named МСК.
        Assert.Equal("30 True True 03:00:00 МСК", cfg.StatusRefreshSeconds + " " + cfg.UpdateAutoCheck + " " + cfg.ShowServerNotices + " " + cfg.ServerTimeZone + " " + cfg.ServerTimeZoneName);
    }
}
