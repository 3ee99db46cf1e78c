/*
 * Turns counts, sizes, speeds, times left and dates into text in the current launcher language,
 * using its culture and the unit names in LauncherStrings, and picks the Russian plural form.
 */
using System;

namespace Elnolix.Launcher.Services
{
    public static class Format
    {
        private static LauncherLanguage L => LauncherLanguage.Current;

        /// <summary>
        /// Returns the key for the Russian form of a count: 1, 21 and 101 take one; 2 to 4, 22 and
        /// 103 take few; 0, 5 to 20, 111 and 112 take many.
        /// </summary>
        public static string Plural(long count, string one, string few, string many)
        {
            long n = Math.Abs(count), last = n % 10, lastTwo = n % 100;
            if (last == 1 && lastTwo != 11) return one;
            return last >= 2 && last <= 4 && (lastTwo < 12 || lastTwo > 14) ? few : many;
        }

        /// <summary>Whole number with group separators, such as 12 345 in Russian.</summary>
        public static string Number(long value) => value.ToString("N0", L.Culture);

        /// <summary>Bytes below 1 KB, then KB, MB and GB in steps of 1024, such as 1,5 МБ.</summary>
        public static string Bytes(long bytes)
        {
            if (bytes < 1024) return bytes.ToString(L.Culture) + " " + L["BytesUnit"];
            if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("0.#", L.Culture) + " " + L["KilobytesUnit"];
            if (bytes < 1024L * 1024 * 1024) return (bytes / 1048576.0).ToString("0.#", L.Culture) + " " + L["MegabytesUnit"];
            return (bytes / 1073741824.0).ToString("0.##", L.Culture) + " " + L["GigabytesUnit"];
        }

        /// <summary>KB/s below 1 MB per second, MB/s from there.</summary>
        public static string Speed(double bytesPerSecond) => bytesPerSecond < 1048576
            ? (bytesPerSecond / 1024).ToString("0", L.Culture) + " " + L["KilobytesPerSecond"]
            : (bytesPerSecond / 1048576).ToString("0.0", L.Culture) + " " + L["MegabytesPerSecond"];

        /// <summary>mm:ss, or h:mm:ss from one hour; empty when the time left is unknown.</summary>
        public static string Eta(TimeSpan? left)
        {
            if (!left.HasValue) return string.Empty;
            TimeSpan t = left.Value;
            return t.TotalHours >= 1
                ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
                : string.Format("{0:00}:{1:00}", t.Minutes, t.Seconds);
        }

        /// <summary>Short date of the current culture, such as 10.01.2026 in Russian.</summary>
        public static string Date(DateTime value) => value.ToString("d", L.Culture);
    }
}
