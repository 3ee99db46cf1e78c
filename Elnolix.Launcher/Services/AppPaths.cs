/*
 * Where the launcher's own files are: the running executable, the per-user data folder for the log
 * fallback and the news cache, and a checked join of a manifest path onto the game folder.
 */
using System;
using System.IO;
using System.Reflection;

namespace Elnolix.Launcher.Services
{
    public static class AppPaths
    {
        /// <summary>Full path of the running Launcher.exe; null when there is no entry assembly.</summary>
        public static string LauncherExe => Assembly.GetEntryAssembly()?.Location;

        /// <summary>LocalApplicationData\ELNOLIX\Launcher; callers create it when they write.</summary>
        public static string DataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELNOLIX", "Launcher");

        /// <summary>
        /// Joins a manifest path onto the root; null when SignedManifest.SafePath refuses it or the
        /// full result is not inside the root.
        /// </summary>
        public static string SafeCombine(string root, string relative)
        {
            if (!SignedManifest.SafePath(relative)) return null;
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(fullRoot, relative));
            return path.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase) ? path : null;
        }
    }
}
