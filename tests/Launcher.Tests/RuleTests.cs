/*
 * Rules the launcher's jobs rest on, where a fault would not show in a normal run: which manifest
 * paths are safe, how the interface style file is read and saved, the legacy update.info list
 * written and read back (with the usual CRC-32), the language added to site and news links, and
 * the Russian plural form.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Elnolix.Launcher.Services;
using Xunit;

/// <summary>
/// Each test calls a static launcher rule directly, so no process, network or user setting is
/// involved; only the style and manifest tests touch the disk, and each does so in its own
/// throwaway folder.
/// </summary>
public sealed class RuleTests
{
    /// <summary>
    /// Only backslash-separated relative paths pass. Forward slashes, "..", drive roots, empty
    /// segments, a trailing dot, non-ASCII characters and reserved device names such as nul or lpt3
    /// are refused, even when an extension follows. COM10.txt passes, so the device check matches
    /// whole reserved names rather than any COM prefix.
    /// </summary>
    [Theory]
    [InlineData("Data\\maps\\a.bin", true)]
    [InlineData("COM10.txt", true)]
    [InlineData("", false)]
    [InlineData("Data/a.bin", false)]
    [InlineData("..\\x", false)]
    [InlineData("C:\\x", false)]
    [InlineData("Data\\\\a", false)]
    [InlineData("Data\\a.", false)]
    [InlineData("Data\\nul.txt", false)]
    [InlineData("lpt3.dat", false)]
    [InlineData("Data\\ä", false)]
    public void SafePathTakesOnlyPlainRelativePaths(string path, bool safe)
    {
        Assert.Equal(safe, SignedManifest.SafePath(path));
    }

    /// <summary>
    /// Section and key names match in any case, and spaces around '=' and CRLF line ends are
    /// accepted. Anything else falls back to Elnolix, the same value Load gives when no file
    /// exists: a wrong section, a repeated key, an unclosed header, an unknown value, or a
    /// non-ASCII character even inside a comment.
    /// </summary>
    [Theory]
    [InlineData("; note\r\n[Interface]\r\nStyle = classic-gold\r\n", GameInterfaceStyle.ClassicGold)]
    [InlineData("[interface]\nstyle=Classic", GameInterfaceStyle.Classic)]
    [InlineData("[Other]\nStyle=classic", GameInterfaceStyle.Elnolix)]
    [InlineData("[Interface]\nStyle=classic\nStyle=classic", GameInterfaceStyle.Elnolix)]
    [InlineData("[Interface\nStyle=classic", GameInterfaceStyle.Elnolix)]
    [InlineData("[Interface]\nStyle=gold", GameInterfaceStyle.Elnolix)]
    [InlineData("[Interface]\nStyle=classic\n;é", GameInterfaceStyle.Elnolix)]
    public void StyleFileIsReadStrictly(string text, GameInterfaceStyle style)
    {
        // Parse takes raw bytes, so the é case is checked on its two UTF-8 bytes, not on a decoded
        // string.
        Assert.Equal(style, VisualStyleStore.Parse(Encoding.UTF8.GetBytes(text)));
    }

    [Fact]
    public void StyleIsSavedOverTheOldFileAndLoadedBack()
    {
        string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "style-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            Assert.Equal(GameInterfaceStyle.Elnolix, VisualStyleStore.Load(root));
            // The error text is passed as the assert message, so a failed save shows its reason.
            Assert.True(VisualStyleStore.TrySave(root, GameInterfaceStyle.Classic, out string error), error);
            Assert.True(VisualStyleStore.TrySave(root, GameInterfaceStyle.ClassicGold, out error), error);
            Assert.Equal(GameInterfaceStyle.ClassicGold, VisualStyleStore.Load(root));
            // The second save replaced the first file in place and left no backup or temp file
            // behind.
            Assert.Single(Directory.GetFiles(root));
            // Apart from its length of just over 1 KB, this file is well-formed, so length alone
            // makes Load fall back to the default.
            File.WriteAllText(Path.Combine(root, VisualStyleStore.FileName), "[Interface]\nStyle=classic\n;" + new string(' ', 1024));
            Assert.Equal(GameInterfaceStyle.Elnolix, VisualStyleStore.Load(root));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void GeneratedUpdateListParsesBack()
    {
        string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "manifest-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            File.WriteAllText(Path.Combine(root, "a.bin"), "123456789");
            Directory.CreateDirectory(Path.Combine(root, "Data"));
            File.WriteAllText(Path.Combine(root, "Data", "b.bin"), "");
            File.WriteAllText(Path.Combine(root, "Thumbs.db"), "x");
            File.WriteAllText(Path.Combine(root, "c.mvdl"), "x");
            // Thumbs.db and the .mvdl file are skipped. The total is 9 + 0 bytes.
            Assert.Equal(2, UpdateManifest.Generate(root, out long total));
            Assert.Equal(9, total);
            // The second run still counts 2, so the update.info written by the first run is not
            // listed in itself.
            Assert.Equal(2, UpdateManifest.Generate(root, out total));
            var entries = UpdateManifest.Parse(File.ReadAllBytes(Path.Combine(root, "update.info")));
            // CBF43926 is the standard CRC-32 check value of "123456789", and an empty file gives
            // 00000000. Nested paths come back with a backslash.
            Assert.Equal(new[] { "a.bin CBF43926 9", "Data\\b.bin 00000000 0" }, entries.Select(e => e.RelativePath + " " + Crc32.ToHex(e.Crc) + " " + e.Size));
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// The language is appended with '&amp;' after an existing query and replaces an existing lang,
    /// lowercased. The same host on another port, a foreign host, or a string that is not an
    /// absolute URL stays unchanged. The first case shows that a host other than the given base can
    /// still count as own.
    /// </summary>
    [Theory]
    [InlineData("https://elnolix.by/rates?x=1", "en", "https://elnolix.by/rates?x=1&lang=en")]
    [InlineData("http://127.0.0.1:8080/top?lang=en", "RU", "http://127.0.0.1:8080/top?lang=ru")]
    [InlineData("http://127.0.0.1:8081/top", "en", "http://127.0.0.1:8081/top")]
    [InlineData("https://other.example/page", "en", "https://other.example/page")]
    [InlineData("soon", "en", "soon")]
    public void SiteLinksGetTheLanguageOnlyOnOwnHosts(string url, string code, string expected)
    {
        Assert.Equal(expected, LauncherLanguage.SiteUrl(url, "http://127.0.0.1:8080/", code));
    }

    [Fact]
    public void NewsEndpointGetsTheLanguageOnAnyHost()
    {
        // The code is trimmed and lowercased first. The .php endpoint gets it, while a static
        // feed.xml on the same host does not.
        Assert.Equal("https://news.example/launcher-news.php?lang=en", LauncherLanguage.NewsUrl("https://news.example/launcher-news.php", null, " EN "));
        Assert.Equal("https://news.example/feed.xml", LauncherLanguage.NewsUrl("https://news.example/feed.xml", null, "en"));
        // An unknown code or null normalizes to "ru".
        Assert.Equal(new[] { "en", "ru", "ru", "ru" }, new[] { " En ", "fr", null, "ru" }.Select(LauncherLanguage.Normalize));
    }

    /// <summary>
    /// 1 and 21 end in 1 and take "one"; 2 takes "few"; 5 takes "many". 11 and 12 are teens and
    /// take "many" despite their last digits.
    /// </summary>
    [Theory]
    [InlineData(1, "one")]
    [InlineData(21, "one")]
    [InlineData(2, "few")]
    [InlineData(5, "many")]
    [InlineData(11, "many")]
    [InlineData(12, "many")]
    public void PluralFollowsRussianCounts(long count, string key)
    {
        Assert.Equal(key, Format.Plural(count, "one", "few", "many"));
    }
}
