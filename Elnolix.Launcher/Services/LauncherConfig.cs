/*
 * The launcher's settings. Load reads the appSettings of the settings file that ships beside the
 * launcher (Launcher.exe.config, built from App.config), one key per property with the property's
 * name. A key that is missing or empty counts as not set: the news feed, server address, server
 * port and game executable then come from the older Data\Local\Launcher.bmd when it has them, and
 * every other value falls back to a plain default. The game folder is the launcher's own folder,
 * so the launcher is placed in the game folder.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Elnolix.Launcher.Services
{
    public sealed class LauncherConfig
    {
        public string GameRoot { get; private set; }
        public string GameExecutable { get; private set; }
        public string GameExePath => Path.Combine(GameRoot, GameExecutable);
        /// <summary>
        /// Folder URL of update.signed and the game files, always ending with a slash; null when no
        /// update server is configured.
        /// </summary>
        public string UpdateUrl { get; private set; }
        /// <summary>File names or relative paths that updates leave alone.</summary>
        public string[] UpdateIgnore { get; private set; }
        public bool UpdateAutoCheck { get; private set; }
        public string ServerHost { get; private set; }
        /// <summary>Gateway route of the game server's status, asked for in the gateway hello.</summary>
        public int ServerPort { get; private set; }
        public int StatusRefreshSeconds { get; private set; }
        public bool ShowServerNotices { get; private set; }
        public string SiteUrl { get; private set; }
        public string AboutUrl { get; private set; }
        public string RatesUrl { get; private set; }
        public string RankingsUrl { get; private set; }
        public string RegisterUrl { get; private set; }
        public string NewsUrl { get; private set; }
        public string NewsRssUrl { get; private set; }
        public string DiscordUrl { get; private set; }
        public string TelegramUrl { get; private set; }
        public string VkUrl { get; private set; }
        public string[] Tags { get; private set; }
        public TimeSpan ServerTimeZone { get; private set; }
        public string ServerTimeZoneName { get; private set; }
        public DateTimeOffset? LaunchDate { get; private set; }
        /// <summary>Default after-launch action, used until the player saves a choice.</summary>
        public AfterLaunchAction AfterLaunch { get; private set; }

        /// <summary>
        /// A missing settings file gives an empty set of keys, so everything comes from Launcher.bmd
        /// or the defaults. Lists are separated by semicolons; ServerTimeZone is an offset such as
        /// +03:00; LaunchDate is a date and time with its offset, such as 2026-01-10T18:00:00+03:00.
        /// </summary>
        public static LauncherConfig Load(string gameRoot, string settingsFile)
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = settingsFile };
            KeyValueConfigurationCollection settings = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings;
            Func<string, string> get = key => IsHidden(settings[key]?.Value) ? null : settings[key].Value.Trim();
            LegacyLauncherConfig legacy = LegacyLauncherConfig.TryRead(gameRoot);
            string update = get("UpdateUrl");
            return new LauncherConfig
            {
                GameRoot = gameRoot,
                GameExecutable = get("GameExecutable") ?? Set(legacy?.StartFile) ?? "Main.exe",
                UpdateUrl = update == null || update.EndsWith("/") ? update : update + "/",
                UpdateIgnore = List(get("UpdateIgnore")),
                UpdateAutoCheck = Flag(get("UpdateAutoCheck"), true),
                ServerHost = get("ServerHost") ?? Set(legacy?.ServerIp),
                ServerPort = Number(get("ServerPort")) ?? (legacy?.CsPort > 0 ? legacy.CsPort : 44405),
                StatusRefreshSeconds = Number(get("StatusRefreshSeconds")) ?? 30,
                ShowServerNotices = Flag(get("ShowServerNotices"), true),
                SiteUrl = get("SiteUrl"),
                AboutUrl = get("AboutUrl"),
                RatesUrl = get("RatesUrl"),
                RankingsUrl = get("RankingsUrl"),
                RegisterUrl = get("RegisterUrl"),
                NewsUrl = get("NewsUrl"),
                NewsRssUrl = get("NewsRssUrl") ?? Set(legacy?.RssLink),
                DiscordUrl = get("DiscordUrl"),
                TelegramUrl = get("TelegramUrl"),
                VkUrl = get("VkUrl"),
                Tags = List(get("Tags")),
                ServerTimeZone = TimeSpan.TryParse(get("ServerTimeZone")?.TrimStart('+'), CultureInfo.InvariantCulture, out TimeSpan zone) ? zone : TimeSpan.FromHours(3),
                ServerTimeZoneName = get("ServerTimeZoneName") ?? "МСК",
                LaunchDate = DateTimeOffset.TryParse(get("LaunchDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset date) ? date : (DateTimeOffset?)null,
                AfterLaunch = ParseAfterLaunch(get("AfterLaunch"), AfterLaunchAction.Tray)
            };
        }

        private static string Set(string value) => IsHidden(value) ? null : value;
        private static string[] List(string value) =>
            (value ?? string.Empty).Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        private static bool Flag(string value, bool fallback) => bool.TryParse(value, out bool flag) ? flag : fallback;
        /// <summary>Only positive whole numbers count; anything else is not set.</summary>
        private static int? Number(string value) =>
            int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n > 0 ? n : (int?)null;

        /// <summary>A value that is null, empty or blank is not shown at all.</summary>
        public static bool IsHidden(string value) => string.IsNullOrWhiteSpace(value);

        /// <summary>True only for an absolute http or https address.</summary>
        public static bool IsHttpUrl(string value) =>
            Uri.TryCreate(value, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

        /// <summary>
        /// Reads an action name in any letter case, such as the lower-cased name LauncherPrefs saves;
        /// anything else gives the fallback.
        /// </summary>
        public static AfterLaunchAction ParseAfterLaunch(string value, AfterLaunchAction fallback) =>
            Enum.TryParse(value?.Trim(), true, out AfterLaunchAction action) && Enum.IsDefined(typeof(AfterLaunchAction), action) ? action : fallback;
    }
}
