/*
 * Holds the launcher's active interface language as one shared object that raises change
 * notifications, looks up translated text in LauncherStrings, and adds a lang query parameter to
 * official site and news links. Every code passes through Normalize, so only "ru" or "en" is ever
 * stored or compared. Set changes the code and culture together and then notifies bindings so that
 * text, label and XML language refresh. The URL helpers are static and use only their arguments,
 * not the current language.
 */
using System;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Web;
using System.Windows.Markup;

namespace Elnolix.Launcher.Services
{
    /// <summary>
    /// Singleton shared by all screens.
    /// </summary>
    public sealed class LauncherLanguage : INotifyPropertyChanged
    {
        /// <summary>
        /// These are the only two codes ever stored. Russian is the default here and also the
        /// fallback in Normalize.
        /// </summary>
        public const string Russian = "ru";
        public const string English = "en";

        /// <summary>
        /// The constructor is private, so Current is the only instance.
        /// </summary>
        private LauncherLanguage()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This instance is created once, and every screen binds to it, so one Set call relabels
        /// all of them.
        /// </summary>
        public static LauncherLanguage Current { get; } = new LauncherLanguage();
        public string Code { get; private set; } = Russian;
        public CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("ru-RU");
        /// <summary>
        /// The lookup has no fallback: a key that is absent from LauncherStrings.Values makes the
        /// dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public string this[string key] => IsEnglish ? LauncherStrings.Values[key].English : LauncherStrings.Values[key].Russian;
        /// <summary>
        /// For example, "en" becomes "EN".
        /// </summary>
        public string Label => Code.ToUpperInvariant();
        public bool IsEnglish => Code == English;
        public bool IsRussian => !IsEnglish;
        public XmlLanguage XmlLanguage => XmlLanguage.GetLanguage(Culture.IetfLanguageTag);

        /// <summary>
        /// Only "en" in any letter case, with surrounding whitespace allowed, gives English. Null,
        /// empty, "ru" and "fr" all give Russian, so " EN " becomes "en" and "fr" becomes "ru".
        /// </summary>
        public static string Normalize(string code) =>
            string.Equals(code?.Trim(), English, StringComparison.OrdinalIgnoreCase) ? English : Russian;

        public void Set(string code)
        {
            code = Normalize(code);
            // The early return raises no notifications when the normalized code is unchanged, so
            // calling Set("EN") while English is already active does nothing.
            if (Code == code) return;
            Code = code;
            // English uses en-GB, so Format writes numbers and dates in British style.
            Culture = CultureInfo.GetCultureInfo(IsEnglish ? "en-GB" : "ru-RU");
            // "Item[]" is the property name WPF uses to refresh indexer bindings. Without it, text
            // bound through this[key] would keep showing the previous language.
            foreach (string property in new[] { nameof(Code), nameof(Label), nameof(IsEnglish), nameof(IsRussian), nameof(XmlLanguage), "Item[]" })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        /// <summary>
        /// Looks up the localized pattern and fills it with the active culture. For example,
        /// Format("GameMissing", "Main.exe") in English gives "Main.exe is missing".
        /// </summary>
        public string Format(string key, params object[] args) => string.Format(Culture, this[key], args);

        /// <summary>Picks count-aware text for the active language.</summary>
        public string Plural(long count, string one, string few, string many) =>
            this[IsEnglish ? (count == 1 ? one : many) : Elnolix.Launcher.Services.Format.Plural(count, one, few, many)];

        /// <summary>Adds the language parameter to pages of the configured site or elnolix.by without modifying other hosts.</summary>
        public static string SiteUrl(string url, string site, string code) => LauncherConfig.IsHttpUrl(url) && IsElnolixUrl(new Uri(url), site) ? WithLanguage(new Uri(url), code) : url;

        /// <summary>Adds language to the official news endpoint; other URLs are handled like site pages.</summary>
        public static string NewsUrl(string url, string site, string code) =>
            LauncherConfig.IsHttpUrl(url) && Path.GetFileName(new Uri(url).AbsolutePath).Equals("launcher-news.php", StringComparison.OrdinalIgnoreCase)
            ? WithLanguage(new Uri(url), code) : SiteUrl(url, site, code);

        /// <summary>
        /// A URL counts as official when its host and port both match the configured site, or when
        /// its host is either of the two fixed hosts on any port. A site setting that cannot be
        /// parsed only skips the first test.
        /// </summary>
        private static bool IsElnolixUrl(Uri uri, string site) => (Uri.TryCreate(site, UriKind.Absolute, out Uri configured)
            && uri.Host.Equals(configured.Host, StringComparison.OrdinalIgnoreCase) && uri.Port == configured.Port)
            || uri.Host.Equals("elnolix.by", StringComparison.OrdinalIgnoreCase) || uri.Host.Equals("www.elnolix.by", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Replaces any existing lang value and keeps the other parameters. For example,
        /// "?page=2&amp;lang=ru" with "en" becomes "?page=2&amp;lang=en".
        /// </summary>
        private static string WithLanguage(Uri uri, string code)
        {
            UriBuilder builder = new UriBuilder(uri);
            // ParseQueryString drops the leading question mark that UriBuilder.Query includes.
            NameValueCollection query = HttpUtility.ParseQueryString(builder.Query);
            query.Set("lang", Normalize(code));
            // The collection re-encodes its pairs into query text, and the Query setter adds the
            // question mark back.
            builder.Query = query.ToString();
            return builder.Uri.AbsoluteUri;
        }
    }
}
