/*
 * News items for the main window: the RSS 2.0 feed at the language's news URL (item title,
 * description, link and pubDate), fetched through UpdateService.SharedHttp; the last feed of each
 * language kept as news.<language>.xml in AppPaths.DataFolder and shown at the next start; three
 * built-in items in the current language when there is nothing else; and server notices turned
 * into items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elnolix.Launcher.Services
{
    public static class NewsService
    {
        private static string CachePath(string language) =>
            Path.Combine(AppPaths.DataFolder, "news." + LauncherLanguage.Normalize(language) + ".xml");

        /// <summary>Items of the cached feed for the language; null when there is none or it is unreadable.</summary>
        public static List<NewsEntry> LoadCached(string language)
        {
            try
            {
                string path = CachePath(language);
                return File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
            }
            catch (Exception ex)
            {
                Log.Warn("News cache unreadable: " + ex.Message);
                return null;
            }
        }

        public static List<NewsEntry> BuiltIn()
        {
            LauncherLanguage L = LauncherLanguage.Current;
            return new[] { "Chests", "Quests", "Offline" }
                .Select(key => new NewsEntry { Title = L[key + "Title"], Summary = L[key + "Summary"] }).ToList();
        }

        /// <summary>
        /// Reads the feed and, once it has parsed, keeps it as the language's cache; an HTTP error
        /// or a feed that does not parse throws and leaves the cache as it was.
        /// </summary>
        public static async Task<List<NewsEntry>> FetchAsync(string url, string language, CancellationToken ct)
        {
            string xml;
            using (var response = await UpdateService.SharedHttp.GetAsync(url, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                xml = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            List<NewsEntry> items = Parse(xml);
            Directory.CreateDirectory(AppPaths.DataFolder);
            File.WriteAllText(CachePath(language), xml);
            return items;
        }

        /// <summary>Each notice becomes an item with the notice as its title, linked to nothing.</summary>
        public static List<NewsEntry> FromNotices(IEnumerable<string> notices) =>
            (notices ?? Enumerable.Empty<string>()).Select(text => new NewsEntry { Title = text }).ToList();

        /// <summary>
        /// A pubDate that does not parse is kept as text, so the item still shows what the feed
        /// said.
        /// </summary>
        private static List<NewsEntry> Parse(string xml) =>
            XDocument.Parse(xml).Descendants("item").Select(item =>
            {
                string date = (string)item.Element("pubDate");
                bool parsed = DateTimeOffset.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset when);
                return new NewsEntry
                {
                    Title = (string)item.Element("title"),
                    Summary = (string)item.Element("description"),
                    Link = (string)item.Element("link"),
                    Date = parsed ? when.DateTime : (DateTime?)null,
                    DateText = parsed ? null : date
                };
            }).ToList();
    }
}
